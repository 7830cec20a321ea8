/*
 * Response shapes serialized to JSON for revocation checks, timestamps, certificate comparison and
 * trust store listings. Every property carries an explicit JsonPropertyName, so the wire names
 * stay fixed whatever the serializer's naming policy, and renaming a C# property does not change
 * the JSON. Most strings and all lists start non-null, so a freshly built object serializes with
 * defaults such as "INDETERMINATE" or [] rather than null.
 */
using System.Text.Json.Serialization;

namespace ZalvaRia.Models;

/// <summary>
/// Revocation summary for one certificate, with each individual try recorded as a
/// ValidationRevocationAttempt in Attempts.
/// </summary>
public sealed class ValidationRevocationCheck
{
    [JsonPropertyName("revocationCheckId")]
    public string RevocationCheckId { get; set; } = "";

    [JsonPropertyName("certificateId")]
    public string CertificateId { get; set; } = "";

    /// <summary>
    /// Starts as INDETERMINATE, so an object that nothing updates reports no verdict rather than a
    /// good or revoked one.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; set; } = ValidationStates.Indeterminate;

    [JsonPropertyName("reasonCode")]
    public string? ReasonCode { get; set; }

    [JsonPropertyName("reasonTitle")]
    public string? ReasonTitle { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }

    [JsonPropertyName("reasonMessage")]
    public string? ReasonMessage { get; set; }

    [JsonPropertyName("impact")]
    public string? Impact { get; set; }

    /// <summary>
    /// Initialized to empty lists, so callers can Add without null checks and the JSON shows []
    /// when nothing was recorded.
    /// </summary>
    [JsonPropertyName("recommendedActions")]
    public List<string> RecommendedActions { get; set; } = [];

    [JsonPropertyName("attempts")]
    public List<ValidationRevocationAttempt> Attempts { get; set; } = [];
}

public sealed class ValidationRevocationAttempt
{
    [JsonPropertyName("sourceUrl")]
    public string? SourceUrl { get; set; }

    [JsonPropertyName("method")]
    public string Method { get; set; } = "PLATFORM_REVOCATION";

    [JsonPropertyName("result")]
    public string Result { get; set; } = "UNKNOWN";

    [JsonPropertyName("reasonCode")]
    public string? ReasonCode { get; set; }

    [JsonPropertyName("reasonTitle")]
    public string? ReasonTitle { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }

    [JsonPropertyName("reasonMessage")]
    public string? ReasonMessage { get; set; }

    /// <summary>
    /// The default is taken when the object is constructed, not when the attempt runs. The
    /// round-trip "O" pattern gives UTC time with seven fractional-second digits and a +00:00
    /// offset.
    /// </summary>
    [JsonPropertyName("attemptedAt")]
    public string AttemptedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O");

    /// <summary>
    /// Nullable, so a missing duration can be told apart from one of 0 ms.
    /// </summary>
    [JsonPropertyName("durationMs")]
    public long? DurationMs { get; set; }
}

public sealed class ValidationTimestamp
{
    [JsonPropertyName("timestampId")]
    public string TimestampId { get; set; } = "ts-1";

    [JsonPropertyName("signatureId")]
    public string? SignatureId { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = "SIGNATURE_TIMESTAMP";

    [JsonPropertyName("status")]
    public string Status { get; set; } = ValidationStates.Indeterminate;

    [JsonPropertyName("reasonCode")]
    public string? ReasonCode { get; set; }

    [JsonPropertyName("reasonTitle")]
    public string? ReasonTitle { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }

    [JsonPropertyName("reasonMessage")]
    public string? ReasonMessage { get; set; }

    [JsonPropertyName("genTime")]
    public string? GenTime { get; set; }

    [JsonPropertyName("messageImprintAlgorithm")]
    public string? MessageImprintAlgorithm { get; set; }

    /// <summary>
    /// Has three states: null leaves the match unreported, which is distinct from an explicit
    /// false.
    /// </summary>
    [JsonPropertyName("messageImprintMatch")]
    public bool? MessageImprintMatch { get; set; }

    [JsonPropertyName("tsaCertificateId")]
    public string? TsaCertificateId { get; set; }

    [JsonPropertyName("tsaPathId")]
    public string? TsaPathId { get; set; }

    [JsonPropertyName("revocationCheckId")]
    public string? RevocationCheckId { get; set; }
}

public sealed class RevocationCheckResponse
{
    [JsonPropertyName("certificateId")]
    public string CertificateId { get; set; }

    [JsonPropertyName("issuerResolved")]
    public bool IssuerResolved { get; set; }

    /// <summary>
    /// Nullable, unlike Document and Warnings, which always start as non-null objects.
    /// </summary>
    [JsonPropertyName("result")]
    public ValidationRevocationAttempt? Result { get; set; }

    [JsonPropertyName("document")]
    public ValidationDocumentInfo Document { get; set; } = new();

    [JsonPropertyName("warnings")]
    public List<string> Warnings { get; set; } = [];
}

public sealed class CertificateCompareResponse
{
    [JsonPropertyName("certificateA")]
    public ValidationCertificate? CertificateA { get; set; }

    [JsonPropertyName("certificateB")]
    public ValidationCertificate? CertificateB { get; set; }

    /// <summary>
    /// A plain bool, so it reads false until something sets it.
    /// </summary>
    [JsonPropertyName("overallMatch")]
    public bool OverallMatch { get; set; }

    /// <summary>
    /// One entry per compared field, each holding both values and whether they matched.
    /// </summary>
    [JsonPropertyName("fields")]
    public List<CertificateFieldDiff> Fields { get; set; } = [];

    [JsonPropertyName("warnings")]
    public List<string> Warnings { get; set; } = [];
}

public sealed class CertificateFieldDiff
{
    [JsonPropertyName("field")]
    public string Field { get; set; } = "";

    [JsonPropertyName("valueA")]
    public string? ValueA { get; set; }

    [JsonPropertyName("valueB")]
    public string? ValueB { get; set; }

    [JsonPropertyName("match")]
    public bool Match { get; set; }
}

public sealed class TrustStoreResponse
{
    /// <summary>
    /// Empty strings rather than null when the trust store metadata is not filled in.
    /// </summary>
    [JsonPropertyName("trustStoreVersion")]
    public string TrustStoreVersion { get; set; } = "";

    [JsonPropertyName("trustSource")]
    public string TrustSource { get; set; } = "";

    [JsonPropertyName("generatedAt")]
    public string GeneratedAt { get; set; } = "";

    [JsonPropertyName("anchors")]
    public List<TrustStoreEntry> Anchors { get; set; } = [];

    [JsonPropertyName("intermediates")]
    public List<TrustStoreEntry> Intermediates { get; set; } = [];
}

public sealed class TrustStoreEntry
{
    /// <summary>
    /// Starts as a new ValidationCertificate, so an entry built without one serializes an empty
    /// certificate object rather than null.
    /// </summary>
    [JsonPropertyName("certificate")]
    public ValidationCertificate Certificate { get; set; } = new();

    [JsonPropertyName("sourceFile")]
    public string SourceFile { get; set; } = "";

    [JsonPropertyName("selfSigned")]
    public bool SelfSigned { get; set; }

    [JsonPropertyName("derBase64")]
    public string DerBase64 { get; set; } = "";
}
