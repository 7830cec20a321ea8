/*
 * Certificate expiry alerts (the saved alert configuration and the certificates found in the
 * store) and chain repair (one step per missing CA certificate downloaded and installed).
 */
namespace ZalvaRia.Models;

public sealed class AlertConfig
{
    public List<AlertCertEntry> Certs { get; set; } = new();
    public string? UpdatedAt { get; set; }
}

public sealed class AlertCertEntry
{
    public string Serial { get; set; } = "";
    public string SubjectCN { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string NotAfter { get; set; } = "";
    public string Base64 { get; set; } = "";
    public string AddedAt { get; set; } = "";
}

public sealed class ChainFixResponse
{
    public int Status { get; set; }
    public bool ChainOk { get; set; }
    public string? Message { get; set; }
    public List<ChainFixStep> Steps { get; set; } = new();
}

public sealed class ChainFixStep
{
    public string? Issuer { get; set; }
    public string? Subject { get; set; }
    public string? Url { get; set; }
    public string? StoreName { get; set; }
    public string? Source { get; set; }
    public bool Installed { get; set; }
    public string? Error { get; set; }
}
