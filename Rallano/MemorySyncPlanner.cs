using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Rallano;

// Plans memory sync against plain document snapshots.
internal static class MemorySyncPlanner
{
    // Connected-project filter: only rows whose project is in the set are kept.
    public static IReadOnlyList<MemoryDocument> InProjects(
        IReadOnlyList<MemoryDocument> documents, IReadOnlySet<string> projects)
    {
        // An empty project set yields nothing, not every document.
        return projects.Count == 0
            ? Array.Empty<MemoryDocument>()
            : documents.Where(document => projects.Contains(document.Project)).ToList();
    }

    // Local documents the recorded fingerprints don't cover.
    public static IReadOnlyList<MemoryDocument> Pending(
        IReadOnlyList<MemoryDocument> documents,
        IReadOnlyDictionary<string, string> synced)
    {
        return documents
            .Where(document => document.Origin == MemoryOrigin.Local && document.Path.Length > 0)
            .Where(document => !synced.TryGetValue(document.Path, out var fingerprint)
                || !string.Equals(fingerprint, Fingerprint(document), StringComparison.Ordinal))
            .OrderBy(document => document.When)
            .ThenBy(document => document.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // Everything that makes up the served document, the body read from disk now.
    public static string Fingerprint(MemoryDocument document)
    {
        // Reads the file again, so an edit beyond the cataloged prefix still changes the
        // fingerprint.
        var body = MemoryCatalog.ReadBody(document.Path);
        var material = document.Project + "\n" + document.Kind + "\n" + document.Title + "\n"
            + document.Summary + "\n" + body;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    // Stable across restarts, case-insensitive with forward slashes.
    public static string Source(MemoryDocument document)
    {
        // Lowercased with forward slashes, so C:\A\b.md and c:/a/B.md give the same source id.
        var normalized = Path.GetFullPath(document.Path).Replace('\\', '/').ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))
            .ToLowerInvariant();
    }
}
