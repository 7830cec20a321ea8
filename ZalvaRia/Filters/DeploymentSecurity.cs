/*
 * Decides from environment variables whether the service runs in desktop or server mode, and lists
 * every configuration error for that mode. Both methods take the variable lookup as a function, so
 * any source such as a dictionary can be supplied. The parameterless overloads read the real
 * process environment. Validate calls IsServerMode itself, so the two always agree on the mode.
 */
namespace ZalvaRia.Filters;

/// <summary>
/// Desktop vs server deployment posture. Server mode requires a strong internal API key
/// and does not allow the signing API.
/// </summary>
public static class DeploymentSecurity
{
    public const string ModeEnvVar = "MIRIVO_DEPLOYMENT_MODE";
    public const string InternalKeyEnvVar = "MIRIVO_INTERNAL_API_KEY";
    public const string ExtraListenEnvVar = "MIRIVO_EXTRA_LISTEN_ADDRESSES";
    public const string SigningApiEnvVar = "MIRIVO_ENABLE_SIGNING_API";
    public const int MinInternalKeyLength = 32;

    /// <summary>
    /// Mode is trimmed and compared case-insensitively, so " Server " counts. When mode is unset or
    /// blank, any non-blank extra listen address implies server. An explicit "desktop" stays
    /// desktop even with extra addresses set.
    /// </summary>
    public static bool IsServerMode(Func<string, string?> env)
    {
        var mode = env(ModeEnvVar)?.Trim();
        if (string.Equals(mode, "server", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.IsNullOrWhiteSpace(mode) && !string.IsNullOrWhiteSpace(env(ExtraListenEnvVar))) return true;
        return false;
    }

    public static bool IsServerMode() => IsServerMode(Environment.GetEnvironmentVariable);

    public static IReadOnlyList<string> Validate(Func<string, string?> env)
    {
        var errors = new List<string>();
        var mode = env(ModeEnvVar)?.Trim();
        // An unset or empty mode passes this check. Any other value, such as "prod", yields
        // exactly one error and skips the remaining checks.
        if (!string.IsNullOrEmpty(mode)
            && !string.Equals(mode, "server", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(mode, "desktop", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"{ModeEnvVar} must be 'desktop' or 'server'.");
            return errors;
        }

        var extra = env(ExtraListenEnvVar);
        var server = IsServerMode(env);

        // Desktop mode with extra listen addresses can only come from an explicit desktop setting,
        // because an unset mode with them already counts as server.
        if (!server)
        {
            if (!string.IsNullOrWhiteSpace(extra))
                errors.Add($"{ExtraListenEnvVar} is not allowed in desktop mode; the local API is loopback-only.");
            return errors;
        }

        // The length test counts trimmed characters, so 31 characters padded with spaces still
        // fails. Server mode can return up to two errors: one for the key and one for the signing
        // flag.
        var key = env(InternalKeyEnvVar);
        if (string.IsNullOrWhiteSpace(key))
            errors.Add($"Server mode requires {InternalKeyEnvVar}.");
        else if (key.Trim().Length < MinInternalKeyLength)
            errors.Add($"{InternalKeyEnvVar} must be at least {MinInternalKeyLength} characters (use `openssl rand -hex 32`).");

        var signing = env(SigningApiEnvVar);
        if (string.Equals(signing, "true", StringComparison.OrdinalIgnoreCase))
            errors.Add($"{SigningApiEnvVar}=true is not allowed in server mode.");

        return errors;
    }

    public static IReadOnlyList<string> Validate() => Validate(Environment.GetEnvironmentVariable);
}
