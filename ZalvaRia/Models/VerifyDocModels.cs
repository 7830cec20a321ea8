/*
 * The detailed document and certificate verification reports of VerifyDocService: one row per
 * signature with its certificate, revocation answer and integrity breakdown, and the certificate
 * report with its chain and OCSP/CRL results.
 */
namespace ZalvaRia.Models;

/// <summary>
/// Top-level result for one verified document; Signatures starts as an empty list, so it can be
/// iterated without a null check, while TotalSigs and AllValid are separate values that nothing
/// here keeps in step with that list.
/// </summary>
public sealed class DocVerifyReport
{
    public int Status { get; set; }
    public string? Message { get; set; }
    public string? DocType { get; set; }
    public string? FileName { get; set; }
    public int TotalSigs { get; set; }
    public bool AllValid { get; set; }
    public List<SignatureDetail> Signatures { get; set; } = new();
    /// <summary>
    /// Like every time field in these models, VerifiedAt is a plain string, so its format is
    /// whatever the code that fills it writes.
    /// </summary>
    public string? VerifiedAt { get; set; }
}

/// <summary>
/// One row per signature; Cert and RevocationAtSigningTime stay null until set.
/// </summary>
public sealed class SignatureDetail
{
    public int Index { get; set; }
    public string? FieldName { get; set; }
    public string? SigningStandard { get; set; }
    public string? SignedAt { get; set; }
    public string? Reason { get; set; }
    public string? Location { get; set; }
    public bool IntegrityOk { get; set; }
    public bool IsValid { get; set; }
    public string? ValidationMessage { get; set; }
    public CertDetail? Cert { get; set; }
    public RevocationInfo? RevocationAtSigningTime { get; set; }
    public string? HashAlgorithm { get; set; }
    public bool IsWeakAlgorithm { get; set; }
    public bool HasTimestamp { get; set; }
    public string? TimestampSignedAt { get; set; }
    /// <summary>
    /// A nullable bool, so null is a third value beside true and false for when no coverage answer
    /// was recorded.
    /// </summary>
    public bool? ByteRangeCoversFull { get; set; }
    public IntegrityBreakdown? IntegrityBreakdown { get; set; }
}

/// <summary>
/// Keeps the OCSP answer and the CRL answer in separate fields, so both can be reported for the
/// same certificate.
/// </summary>
public sealed class CertVerifyReport
{
    public int Status { get; set; }
    public string? Message { get; set; }
    public CertDetail? Cert { get; set; }
    public List<CertDetail> ChainCerts { get; set; } = new();
    public RevocationInfo? OcspResult { get; set; }
    public RevocationInfo? CrlResult { get; set; }
    public bool OverallValid { get; set; }
    public string? VerifiedAt { get; set; }
}

/// <summary>
/// The URL lists and Chain start empty rather than null; KeySize stays 0 unless a producer sets it.
/// </summary>
public sealed class CertDetail
{
    public string? Subject { get; set; }
    public string? SubjectCN { get; set; }
    public string? Issuer { get; set; }
    public string? IssuerCN { get; set; }
    public string? Serial { get; set; }
    public string? NotBefore { get; set; }
    public string? NotAfter { get; set; }
    public string? Thumbprint { get; set; }
    public string? Algorithm { get; set; }
    public int KeySize { get; set; }
    public bool IsExpired { get; set; }
    public bool IsCa { get; set; }
    public List<string> OcspUrls { get; set; } = new();
    public List<string> CrlUrls { get; set; } = new();
    public List<string> Chain { get; set; } = new();
    public RevocationInfo? Revocation { get; set; }
}

/// <summary>
/// Status is free text rather than an enum, so any comparison against it depends on the exact
/// strings its producers write.
/// </summary>
public sealed class RevocationInfo
{
    public string? Method { get; set; }
    public string? Status { get; set; }
    public string? Message { get; set; }
    public string? CheckedAt { get; set; }
}

/// <summary>
/// Details starts as an empty list; ByteRangeCoversFull keeps the same three-valued meaning as the
/// field of the same name in SignatureDetail.
/// </summary>
public sealed class IntegrityBreakdown
{
    public bool SignatureCryptoOk { get; set; }
    public bool? ByteRangeCoversFull { get; set; }
    public bool HashAlgorithmOk { get; set; }
    public bool HasTimestamp { get; set; }
    public List<string> Details { get; set; } = new();
}
