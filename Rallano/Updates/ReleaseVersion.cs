/*
 * Reduces version strings such as git tags or informational versions to comparable forms.
 * Normalize strips a leading v and any prerelease or build suffix, TryParse turns the result into
 * System.Version, and IsNewer compares two such values. The last two methods handle display labels
 * and dev-build detection from the informational text.
 */
using System.Linq;

namespace Rallano.Updates;

/// <summary>Parse release versions (numeric and tag-derived) for comparison.</summary>
internal static class ReleaseVersion
{
    /// <summary>Normalize tag/version text such as v0.9.0 for comparison.</summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        string v = value.Trim();
        if (v.StartsWith('v') || v.StartsWith('V')) v = v[1..];
        // Example: " v1.2.3-beta+abc " becomes "1.2.3-beta" after the '+' cut and "1.2.3" after
        // the '-' cut.
        int plus = v.IndexOf('+');
        if (plus >= 0) v = v[..plus];
        int dash = v.IndexOf('-');
        if (dash >= 0) v = v[..dash];
        return v.Trim();
    }

    public static bool TryParse(string? value, out Version version)
    {
        version = new Version(0, 0, 0);
        string norm = Normalize(value);
        if (string.IsNullOrWhiteSpace(norm)) return false;
        // Only the leading digits and dots are kept, so "1.2.3rc1" parses as 1.2.3, while a single
        // number like "7" fails because Version needs at least two parts.
        return Version.TryParse(new string(norm.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()), out version);
    }

    public static bool IsNewer(string? latest, string? current)
    {
        // Unparseable input on either side reports not newer. "1.2" ranks below "1.2.0" because
        // the missing build part counts as -1.
        if (!TryParse(latest, out Version latestVersion) || !TryParse(current, out Version currentVersion)) return false;
        return latestVersion > currentVersion;
    }

    /// <summary>True for -dev informational builds.</summary>
    public static bool LooksLikeDevelopmentBuild(string? informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion)) return false;
        string v = informationalVersion.Trim();
        // Build metadata is cut first, so "0.9.0+dev.5" is not treated as a dev build.
        int plus = v.IndexOf('+');
        if (plus >= 0) v = v[..plus];
        return v.Contains("-dev", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Human label, e.g. 0.9.0-dev or 0.9.0.</summary>
    public static string DisplayLabel(string? informationalVersion, string? fallback = null)
    {
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            string v = informationalVersion.Trim();
            int plus = v.IndexOf('+');
            return plus >= 0 ? v[..plus] : v;
        }
        return fallback ?? "";
    }
}
