/*
 * Maps local HTML files onto an https virtual host and back again. ResolveRoot picks the root a
 * file is served from, CreatePreviewUri builds its URL from the path relative to that root, and
 * TryResolveRequest turns an incoming request URL back into a file path under the same root.
 * IsWithin is the shared containment test, and the request path also rejects existing reparse
 * points below the root.
 */
namespace Rallano;

static class HtmlPreviewPolicy
{
    internal static bool Supports(string path)
    {
        // Only .html and .htm count, in any case, and a null path is treated as empty.
        var extension = Path.GetExtension(path ?? "");
        return extension.Equals(".html", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".htm", StringComparison.OrdinalIgnoreCase);
    }

    internal static string ResolveRoot(string sourcePath, IEnumerable<string> projectRoots)
    {
        var source = Path.GetFullPath(sourcePath);
        // The deepest containing root wins. For C:\w\site\a.html with roots C:\w and C:\w\site,
        // the result is C:\w\site. If no root contains the file, its own folder is used, and the
        // method throws only when there is no folder.
        return projectRoots
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(Path.GetFullPath)
            .Where(root => IsWithin(source, root))
            .OrderByDescending(root => root.Length)
            .FirstOrDefault() ?? Path.GetDirectoryName(source) ??
            throw new IOException("The HTML file has no containing directory.");
    }

    internal static Uri CreatePreviewUri(string sourcePath, string rootPath, string hostName)
    {
        var source = Path.GetFullPath(sourcePath);
        var root = Path.GetFullPath(rootPath);
        if (!IsWithin(source, root))
        {
            throw new IOException("The HTML file is outside its preview root.");
        }
        var relative = Path.GetRelativePath(root, source);
        var segments = relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
            .Where(segment => segment.Length > 0)
            .Select(Uri.EscapeDataString);
        return new Uri($"https://{hostName}/{string.Join('/', segments)}");
    }

    internal static bool TryResolveRequest(
        string rootPath,
        string hostName,
        Uri requestUri,
        out string path)
    {
        path = "";
        if (!requestUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !requestUri.Host.Equals(hostName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The path is cut from the raw URL text so that it is decoded exactly once, here, and its
        // dot segments reach the checks below. Without "://" or a later slash, the path is "/".
        var original = requestUri.OriginalString;
        var schemeSeparator = original.IndexOf("://", StringComparison.Ordinal);
        var pathStart = schemeSeparator < 0 ? -1 : original.IndexOf('/', schemeSeparator + 3);
        var rawPath = pathStart < 0 ? "/" : original[pathStart..];
        // Query and fragment are removed before decoding, so an encoded ? or # stays part of the
        // path.
        var end = rawPath.IndexOfAny(['?', '#']);
        if (end >= 0)
        {
            rawPath = rawPath[..end];
        }

        string decoded;
        try { decoded = Uri.UnescapeDataString(rawPath); }
        catch (UriFormatException) { return false; }
        // Rejecting NUL and backslash after decoding keeps an encoded %5C from acting as a Windows
        // separator that would bypass the segment checks.
        if (decoded.Contains('\0') || decoded.Contains('\\'))
        {
            return false;
        }

        var segments = new List<string>();
        // "." is skipped and ".." removes the previous segment. "/a/../b.html" becomes [b.html],
        // while "/../x" is rejected because nothing is left to remove.
        foreach (var rawSegment in decoded.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (rawSegment == ".")
            {
                continue;
            }
            if (rawSegment == "..")
            {
                if (segments.Count == 0)
                {
                    return false;
                }
                segments.RemoveAt(segments.Count - 1);
                continue;
            }
            // A colon is refused so that a segment cannot name a drive or an alternate stream.
            if (rawSegment.Contains(':'))
            {
                return false;
            }
            segments.Add(rawSegment);
        }

        var root = Path.GetFullPath(rootPath);
        string candidate;
        try
        {
            // An empty path, such as "/", resolves to the root itself.
            candidate = segments.Count == 0
                ? root
                : Path.GetFullPath(Path.Combine(root, Path.Combine(segments.ToArray())));
        }
        catch (Exception error) when (
            error is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
        // The resolved path must still lie under the root, and no existing entry between them may
        // be a reparse point.
        if (!IsWithin(candidate, root) || HasReparsePointBelowRoot(root, candidate))
        {
            return false;
        }
        path = candidate;
        return true;
    }

    internal static bool IsWithin(string path, string root)
    {
        var fullPath = Path.GetFullPath(path);
        var fullRoot = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // Trailing separators are trimmed from the root so the root itself matches, and the
        // separator suffix prevents a sibling such as C:\site2 from matching C:\site.
        return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) ||
               fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    static bool HasReparsePointBelowRoot(string root, string candidate)
    {
        var relative = Path.GetRelativePath(root, candidate);
        if (relative is "." or "")
        {
            return false;
        }
        var current = root;
        foreach (var segment in relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]))
        {
            if (segment.Length == 0)
            {
                continue;
            }
            current = Path.Combine(current, segment);
            // Segments that do not exist on disk are skipped, so only existing entries are
            // checked.
            if (!File.Exists(current) && !Directory.Exists(current))
            {
                continue;
            }
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
            }
            catch
            {
                // If the attributes cannot be read, the entry is treated as a reparse point and
                // the request is refused.
                return true;
            }
        }
        return false;
    }
}
