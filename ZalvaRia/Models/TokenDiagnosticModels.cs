/*
 * Token diagnostics: the scan of readers, PKCS#11 drivers and tokens, the objects read from a
 * token, and the requests that carry a driver name and PIN(s) for listing private objects,
 * changing the user PIN and unlocking it with the SO PIN.
 */
using MiriVo.Pki;
using MiriVo.Pki.cert;

namespace ZalvaRia.Models;

public sealed class TokenScanResponse
{
    public List<ReaderStatus> Readers { get; set; } = new();
    public string? ReaderError { get; set; }
    public List<TokenInstallerMedia> InstallerMedia { get; set; } = new();
    public List<TkInfo> Tokens { get; set; } = new();
    public List<string> DriverErrors { get; set; } = new();
}

public sealed class ObjectsResponse
{
    public List<Pkcs11ObjectInfo> Objects { get; set; } = new();
    public string? Error { get; set; }
}

public sealed class PrivateObjectsRequest
{
    public string DllName { get; set; } = "";
    public string Pin { get; set; } = "";
}

public sealed class ChangePinRequest
{
    public string DllName { get; set; } = "";
    public string OldPin { get; set; } = "";
    public string NewPin { get; set; } = "";
}

public sealed class UnlockPinRequest
{
    public string DllName { get; set; } = "";
    public string SoPin { get; set; } = "";
    public string NewUserPin { get; set; } = "";
}
