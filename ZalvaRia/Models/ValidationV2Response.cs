/*
 * The v2 validation report: the document, the overall conclusion with its notices and actions,
 * one entry per signature (or document timestamp), the certificates found and the paths built
 * from them, the revocation checks and timestamps, plus verifyState / verifyErrorCode that
 * VerifyErrorCatalog.Annotate keeps in step with the conclusion for older clients.
 */
using System.Text.Json.Serialization;

namespace ZalvaRia.Models;

/// <summary>
/// Property names on the wire are fixed by JsonPropertyName, so renaming a C# property does not
/// change the JSON. Field initializers run when the object is constructed, not when it is
/// serialized.
/// </summary>
public sealed class ValidationV2Response
{
    [JsonPropertyName("reportId")]
    public string ReportId { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("verificationTime")]
    public string VerificationTime { get; set; } = DateTimeOffset.UtcNow.ToString("O");

    [JsonPropertyName("validationPolicyId")]
    public string ValidationPolicyId { get; set; } = "mirivo-basic-v2";

    [JsonPropertyName("trustSource")]
    public string TrustSource { get; set; } = "";

    [JsonPropertyName("trustStoreVersion")]
    public string TrustStoreVersion { get; set; } = "";

    /// <summary>
    /// This is null until VerifyErrorCatalog.Annotate sets it to match Overall.
    /// </summary>
    [JsonPropertyName("verifyState")]
    public string? VerifyState { get; set; }

    /// <summary>
    /// Like VerifyState, this is left null until the conclusion is annotated.
    /// </summary>
    [JsonPropertyName("verifyErrorCode")]
    public string? VerifyErrorCode { get; set; }

    /// <summary>
    /// Nested objects and lists start non-null, so builders can add to them without null checks.
    /// </summary>
    [JsonPropertyName("document")]
    public ValidationDocumentInfo Document { get; set; } = new();

    [JsonPropertyName("overall")]
    public ValidationConclusion Overall { get; set; } = new();

    /// <summary>
    /// A document with no signatures keeps an empty list rather than null.
    /// </summary>
    [JsonPropertyName("signatures")]
    public List<ValidationSignature> Signatures { get; set; } = [];

    [JsonPropertyName("certificates")]
    public List<ValidationCertificate> Certificates { get; set; } = [];

    [JsonPropertyName("certificatePaths")]
    public List<ValidationCertificatePath> CertificatePaths { get; set; } = [];

    /// <summary>
    /// This list starts empty and gains one entry per revocation check recorded.
    /// </summary>
    [JsonPropertyName("revocationChecks")]
    public List<ValidationRevocationCheck> RevocationChecks { get; set; } = [];

    [JsonPropertyName("timestamps")]
    public List<ValidationTimestamp> Timestamps { get; set; } = [];

    /// <summary>
    /// Warnings are plain strings, unlike the structured ValidationNotice entries under Overall.
    /// </summary>
    [JsonPropertyName("warnings")]
    public List<string> Warnings { get; set; } = [];
}

public sealed class ValidationDocumentInfo
{
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
}

/// <summary>
/// A conclusion that no code updates stays Indeterminate with empty actions and notices.
/// </summary>
public sealed class ValidationConclusion
{
    [JsonPropertyName("state")]
    public string State { get; set; } = ValidationStates.Indeterminate;

    [JsonPropertyName("reasonCode")]
    public string? ReasonCode { get; set; }

    [JsonPropertyName("reasonTitle")]
    public string? ReasonTitle { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }

    [JsonPropertyName("headline")]
    public string? Headline { get; set; }

    [JsonPropertyName("summary")]
    public string? Summary { get; set; }

    [JsonPropertyName("impact")]
    public string? Impact { get; set; }

    [JsonPropertyName("recommendedActions")]
    public List<string> RecommendedActions { get; set; } = [];

    [JsonPropertyName("notices")]
    public List<ValidationNotice> Notices { get; set; } = [];
}

public sealed class ValidationNotice
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    /// <summary>
    /// A notice whose severity is not set is serialized as "warning".
    /// </summary>
    [JsonPropertyName("severity")]
    public string Severity { get; set; } = "warning";

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }
}

public sealed class ValidationSignature
{
    [JsonPropertyName("signatureId")]
    public string SignatureId { get; set; } = "";

    [JsonPropertyName("fieldName")]
    public string? FieldName { get; set; }

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "SIGNATURE";

    [JsonPropertyName("format")]
    public string? Format { get; set; }

    [JsonPropertyName("signatureFormat")]
    public string? SignatureFormat { get; set; }

    [JsonPropertyName("state")]
    public string State { get; set; } = ValidationStates.Indeterminate;

    [JsonPropertyName("reasonCode")]
    public string? ReasonCode { get; set; }

    [JsonPropertyName("reasonTitle")]
    public string? ReasonTitle { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }

    [JsonPropertyName("humanMessage")]
    public string? HumanMessage { get; set; }

    /// <summary>
    /// Defaults to false, so a signature whose integrity was never checked reads as not intact.
    /// </summary>
    [JsonPropertyName("cryptographicIntegrity")]
    public bool CryptographicIntegrity { get; set; }

    /// <summary>
    /// The claimed time and the timestamp time are kept separately. Either one may be null.
    /// </summary>
    [JsonPropertyName("claimedSigningTime")]
    public string? ClaimedSigningTime { get; set; }

    [JsonPropertyName("trustedTimestampTime")]
    public string? TrustedTimestampTime { get; set; }

    [JsonPropertyName("signerCertificateId")]
    public string? SignerCertificateId { get; set; }

    [JsonPropertyName("hashAlgorithm")]
    public string? HashAlgorithm { get; set; }

    [JsonPropertyName("signatureAlgorithm")]
    public string? SignatureAlgorithm { get; set; }

    [JsonPropertyName("signatureAlgorithmOid")]
    public string? SignatureAlgorithmOid { get; set; }

    [JsonPropertyName("signingKeyAlgorithm")]
    public string? SigningKeyAlgorithm { get; set; }

    /// <summary>
    /// The type is nullable, so an unknown key size stays null instead of reading as 0.
    /// </summary>
    [JsonPropertyName("signingKeySize")]
    public int? SigningKeySize { get; set; }

    /// <summary>
    /// Both weak flags default to false until a check sets them.
    /// </summary>
    [JsonPropertyName("weakAlgorithm")]
    public bool WeakAlgorithm { get; set; }

    [JsonPropertyName("weakKey")]
    public bool WeakKey { get; set; }
}

/// <summary>
/// IssuedTo and IssuedBy start as empty names, so their fields are null rather than the names
/// themselves.
/// </summary>
public sealed class ValidationCertificate
{
    [JsonPropertyName("certificateId")]
    public string CertificateId { get; set; } = "";

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("issuedTo")]
    public ValidationName IssuedTo { get; set; } = new();

    [JsonPropertyName("issuedBy")]
    public ValidationName IssuedBy { get; set; } = new();

    [JsonPropertyName("serialNumber")]
    public string? SerialNumber { get; set; }

    [JsonPropertyName("notBefore")]
    public string? NotBefore { get; set; }

    [JsonPropertyName("notAfter")]
    public string? NotAfter { get; set; }

    [JsonPropertyName("thumbprintSha256")]
    public string? ThumbprintSha256 { get; set; }
}

/// <summary>
/// A name is carried both as a display form and as the full distinguished name. Either may be null.
/// </summary>
public sealed class ValidationName
{
    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("dn")]
    public string? Dn { get; set; }
}

/// <summary>
/// Trusted defaults to false, so a path is untrusted until a check says otherwise. The reason
/// fields explain the outcome.
/// </summary>
public sealed class ValidationCertificatePath
{
    [JsonPropertyName("trusted")]
    public bool Trusted { get; set; }

    [JsonPropertyName("reasonCode")]
    public string? ReasonCode { get; set; }

    [JsonPropertyName("reasonTitle")]
    public string? ReasonTitle { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }

    [JsonPropertyName("reasonMessage")]
    public string? ReasonMessage { get; set; }

    /// <summary>
    /// A path lists its nodes by certificate id and role.
    /// </summary>
    [JsonPropertyName("nodes")]
    public List<ValidationPathNode> Nodes { get; set; } = [];
}

/// <summary>
/// Each node refers to a certificate by id and carries an optional role.
/// </summary>
public sealed class ValidationPathNode
{
    [JsonPropertyName("certificateId")]
    public string CertificateId { get; set; } = "";

    [JsonPropertyName("role")]
    public string? Role { get; set; }
}
