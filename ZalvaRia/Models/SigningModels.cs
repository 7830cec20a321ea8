/*
 * The Sign surface (POST "/"): one request whose Type names the operation and whose Data carries
 * the base64 input, with the certificate serial and the PDF, CMS or XML options; the signing
 * response; and the verification response with one row per signer.
 */
namespace ZalvaRia.Models;

public class SigningRequest
{
    public string? RequestID { get; set; }
    public string? Type { get; set; }
    public string? Data { get; set; }
    public string? CertSerial { get; set; }
    public PdfSigOptions? SigOptions { get; set; }
    public CmsOptions? CmsOptions { get; set; }
    public XmlSigOptions? XmlOptions { get; set; }
}

/// <summary>The PDF signature options that SigningService.MapToSignatureAP turns into a PDFSignatureAP.</summary>
public class PdfSigOptions
{
    public bool NameFromDigitalCertificate { get; set; } = true;
    public string? DateFormat { get; set; }
    public string? Reason { get; set; }
    public string? Location { get; set; }
    public string? CustomTextValue { get; set; }
    public int FontSize { get; set; } = 10;
    public string? FontName { get; set; }
    public bool VisibleSignatureStamp { get; set; } = true;
    public bool EnableGreenTicked { get; set; }
    public bool EnableTimeStamp { get; set; }
    public string? TsaUrl { get; set; }
    public string? TsaUser { get; set; }
    public string? TsaPass { get; set; }
    public bool ShowTime { get; set; }
    public bool IsAllPagesSelected { get; set; }
    public bool IncludeRevocationStatus { get; set; }
    public string? PadesLevel { get; set; }
    public string? Language { get; set; }
    public string? SignStampType { get; set; }
    public string? SignatureLogo { get; set; }
    public string? SigLocation { get; set; }
    public int SigPage { get; set; }
    public string? PageRange { get; set; }
}

public class SigningResponse
{
    public string? RequestID { get; set; }
    public string? Type { get; set; }
    public int Status { get; set; }
    public string? Message { get; set; }
    public string? Data { get; set; }
    public string? ErrorCode { get; set; }
}

public class VerifyResponse
{
    public int Status { get; set; }
    public string? Message { get; set; }
    public string? DocType { get; set; }
    public int TotalSigs { get; set; }
    public List<VerifySignerInfo> Signers { get; set; } = new();
}

public class VerifySignerInfo
{
    public string? Name { get; set; }
    public string? Issuer { get; set; }
    public string? Serial { get; set; }
    public string? SignedAt { get; set; }
    public string? Reason { get; set; }
    public string? Location { get; set; }
    public bool IntegrityOk { get; set; }
    public bool CertValid { get; set; }
    public bool CertExpired { get; set; }
    public string? FieldName { get; set; }
}
