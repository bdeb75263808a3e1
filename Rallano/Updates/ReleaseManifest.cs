/*
 * Turns update-server JSON text into an immutable ReleaseManifest. TryParse reads each field
 * through Get, which accepts several spellings of a key and takes the first non-blank string. It
 * fills a missing numeric version from ReleaseVersion.Normalize of the version text, then requires
 * a version, a download URL and a hash before building the record. Failures come back as false
 * with a message rather than as an exception.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rallano.Updates;

/// <summary>
/// Minimal release manifest describing the newest build.
/// Tolerates flexible key casing to ease server integration.
/// </summary>
internal sealed record ReleaseManifest(
    string Version,
    string NumericVersion,
    string DownloadUrl,
    string Sha256,
    long? Size,
    string? ReleaseNotesUrl,
    string? PublishedAt,
    string? Channel,
    string? SignatureStatus)
{
    /// <summary>True when required fields are present and valid.</summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(NumericVersion) &&
        !string.IsNullOrWhiteSpace(DownloadUrl) &&
        !string.IsNullOrWhiteSpace(Sha256);

    public static bool TryParse(string json, out ReleaseManifest? manifest, out string error)
    {
        manifest = null;
        error = "";
        try
        {
            // A JSON literal null reaches the root check below; any other non-object root makes
            // AsObject throw and ends in the final catch with that exception's message.
            JsonObject? root = JsonNode.Parse(json)?.AsObject();
            if (root is null) { error = "Manifest is not a JSON object."; return false; }

            long? size = null;
            // Size accepts a JSON number or a numeric string: GetValue<long> rejects a string such
            // as "1024", so its text is parsed instead, and unparseable text leaves size null.
            if (root["size"] is JsonValue szVal)
            {
                try { size = szVal.GetValue<long>(); }
                catch
                {
                    if (long.TryParse(szVal.ToString(), out long n)) size = n;
                }
            }

            string version = Get(root, "version") ?? "";
            string numeric = Get(root, "numeric_version", "numericVersion") ?? "";
            // Example: version "v2.1.0-beta" with no numeric key yields numeric "2.1.0"; a numeric
            // key given alone is copied into version on the next line.
            if (string.IsNullOrWhiteSpace(numeric)) numeric = ReleaseVersion.Normalize(version);
            if (string.IsNullOrWhiteSpace(version)) version = numeric;

            string? downloadUrl = Get(root, "download_url", "downloadUrl", "installerUrl", "installer_url");
            string? sha256 = Get(root, "sha256", "sha_256", "Sha256");
            string? releaseNotes = Get(root, "release_notes_url", "releaseNotesUrl");
            string? published = Get(root, "published_at", "publishedAt");
            string? channel = Get(root, "channel");
            string? signature = Get(root, "signature_status", "signatureStatus");

            if (string.IsNullOrWhiteSpace(version) && string.IsNullOrWhiteSpace(numeric)) { error = "Manifest missing version."; return false; }
            if (string.IsNullOrWhiteSpace(downloadUrl)) { error = "Manifest missing download_url."; return false; }
            if (string.IsNullOrWhiteSpace(sha256)) { error = "Manifest missing sha256."; return false; }

            // Only absolute http or https links pass, so a relative path or a file: URI is
            // rejected here.
            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out Uri? u) ||
                (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp))
            { error = "download_url must be an absolute http(s) URL."; return false; }

            // The hash and signature status are stored lower-cased, and blank optional strings
            // become null.
            manifest = new ReleaseManifest(
                version,
                numeric,
                downloadUrl!,
                sha256!.ToLowerInvariant(),
                size,
                releaseNotes,
                string.IsNullOrWhiteSpace(published) ? null : published,
                string.IsNullOrWhiteSpace(channel) ? null : channel,
                string.IsNullOrWhiteSpace(signature) ? null : signature.ToLowerInvariant());
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>True when manifest declares Authenticode signature must verify.</summary>
    public bool RequiresAuthenticode =>
        string.Equals(SignatureStatus, "signed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are tried in order, and the first value holding non-blank text wins after trimming. A
    /// key holding a number or boolean makes GetValue&lt;string&gt; throw, which fails the whole
    /// parse through TryParse's catch. When nothing matches, the result is an empty string, not
    /// null.
    /// </summary>
    private static string? Get(JsonObject root, params string[] keys)
    {
        foreach (string k in keys)
        {
            if (root[k] is JsonValue v)
            {
                string? s = v.GetValue<string>()?.Trim();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
        }
        return "";
    }
}
