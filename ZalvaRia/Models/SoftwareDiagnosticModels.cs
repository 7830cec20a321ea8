/*
 * The software diagnostics surface: the profile catalog read from Data/software-profiles.json
 * (profiles, their detection patterns and requirements), the installed-software rows, the
 * signing-certificate rows, and the request and response of a software check with its layered
 * checks, actions and test signature.
 */
namespace ZalvaRia.Models;

/// <summary>
/// List properties start empty, so a catalog file that omits a key deserializes to an empty list
/// rather than null.
/// </summary>
public sealed class SoftwareProfileCatalog
{
    public List<SoftwareProfile> Profiles { get; set; } = new();
    public List<string> TokenManagers { get; set; } = new();
}

public sealed class SoftwareProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Detect { get; set; } = new();
    public List<ProfileRequirement> Requirements { get; set; } = new();
    public List<string> Endpoints { get; set; } = new();
}

public sealed class ProfileRequirement
{
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// A requirement that leaves out Severity is treated as "fail".
    /// </summary>
    public string Severity { get; set; } = "fail";
    public List<string> Match { get; set; } = new();
    public string? MinVersion { get; set; }
    public string? Fix { get; set; }
    public string? GuideId { get; set; }
    public string? DownloadUrl { get; set; }
    public bool TokenOnly { get; set; }
}

public sealed class SoftwareProfileStatus
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// The type is nullable, so null is a third value distinct from false.
    /// </summary>
    public bool? Installed { get; set; }
    /// <summary>
    /// The list starts empty and holds the installed rows matched to this profile.
    /// </summary>
    public List<InstalledSoftware> Matches { get; set; } = new();
}

public sealed class InstalledSoftware
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Location { get; set; } = "";
}

/// <summary>
/// One signing certificate as offered for a software check. NotAfter is text, and the expiry result
/// travels separately in Expired.
/// </summary>
public sealed class SigningCertInfo
{
    public string Thumbprint { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string NotAfter { get; set; } = "";
    public bool Expired { get; set; }
    public string? Provider { get; set; }
    public bool Hardware { get; set; }
}

/// <summary>
/// Properties left out of the request body deserialize to empty strings rather than null. TestSign
/// defaults to false.
/// </summary>
public sealed class SoftwareCheckRequest
{
    public string ProfileId { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    public bool TestSign { get; set; }
}

public sealed class SoftwareCheckResponse
{
    public string ProfileId { get; set; } = "";
    public string ProfileName { get; set; } = "";
    /// <summary>
    /// This is null when no certificate could be attached to the response.
    /// </summary>
    public SigningCertInfo? Certificate { get; set; }
    public string CheckedAt { get; set; } = "";
    /// <summary>
    /// Error is optional text alongside the verdict fields, all of which may be null.
    /// </summary>
    public string? Error { get; set; }
    public string? Verdict { get; set; }
    public string? VerdictTitle { get; set; }
    public string? VerdictDetail { get; set; }
    /// <summary>
    /// Checks starts empty, and each entry records which diagnostic layer it belongs to.
    /// </summary>
    public List<DiagnosticCheck> Checks { get; set; } = new();
    /// <summary>
    /// The result is never null by default. An untouched instance reads Performed false and Success
    /// false.
    /// </summary>
    public TestSignResult TestSign { get; set; } = new();
}

public sealed class DiagnosticCheck
{
    public string Id { get; set; } = "";
    public int Layer { get; set; }
    public string Status { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Detail { get; set; }
    public string? Fix { get; set; }
    public string? GuideId { get; set; }
    /// <summary>
    /// Action is optional. A check with no action leaves it null.
    /// </summary>
    public DiagnosticAction? Action { get; set; }
}

public sealed class DiagnosticAction
{
    public string Type { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Url is optional and is null for action types that need no address.
    /// </summary>
    public string? Url { get; set; }
}

/// <summary>The outcome of a test signature with the chosen certificate; Layer names the diagnostic layer a failure belongs to.</summary>
public sealed class TestSignResult
{
    public bool Performed { get; set; }
    public bool Success { get; set; }
    public int Layer { get; set; }
    public string? Explanation { get; set; }
}
