/*
 * Builds a per-repository git change summary from a JSON status payload and answers path lookups
 * for a file browser. Parse reads the repository root, line counts and the changes, staged and
 * conflicts arrays into one map keyed by normalized absolute path. A path listed more than once
 * keeps its highest-priority state. Files are looked up exactly and folders take the strongest
 * state beneath them. Change rows are shown relative to the repository, and ListedChanges merges
 * several summaries into one list.
 */
using System.Text.Json;

namespace Rallano;

// Git status for the embedded Files browser.
internal sealed class FilesGitSummary
{
    /// <summary>
    /// Keys are absolute paths with forward slashes and no trailing slash, compared without case.
    /// </summary>
    private readonly Dictionary<string, GitPathState> _paths =
        new(StringComparer.OrdinalIgnoreCase);
    public string Repository { get; private set; } = "";
    public int Additions { get; private set; }
    public int Deletions { get; private set; }
    public int ChangedFiles => _paths.Count;
    public IReadOnlyDictionary<string, GitPathState> Paths => _paths;

    public static FilesGitSummary Parse(string? json)
    {
        var summary = new FilesGitSummary();
        // Empty input yields an empty summary; malformed JSON throws from JsonDocument.Parse.
        if (string.IsNullOrWhiteSpace(json)) return summary;
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // An explicit "ok": false also yields an empty summary.
        if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
            return summary;
        // Repository has to be set before ReadRows, which resolves relative paths against it.
        summary.Repository = root.TryGetProperty("repo", out var repo)
            ? repo.GetString() ?? "" : "";
        summary.Additions = ReadInt(root, "additions");
        summary.Deletions = ReadInt(root, "deletions");
        // The three lists share one map, so a file listed in several of them counts once in
        // ChangedFiles.
        summary.ReadRows(root, "changes");
        summary.ReadRows(root, "staged");
        summary.ReadRows(root, "conflicts");
        return summary;
    }

    public GitPathState? DecorationFor(string path, bool directory)
    {
        var candidate = Normalize(path);
        if (!directory) return _paths.TryGetValue(candidate, out var state) ? state : null;
        // The added slash keeps "C:/repo/src" from matching "C:/repo/srcx/a.cs"; an entry for the
        // folder itself is not considered.
        var prefix = candidate.TrimEnd('/') + "/";
        GitPathState? strongest = null;
        foreach (var entry in _paths)
        {
            if (!entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // On equal priority the first entry found is kept.
            strongest = strongest is null || entry.Value.Priority > strongest.Priority
                ? entry.Value : strongest;
        }
        return strongest;
    }

    public int CountUnder(string path)
    {
        // Same prefix rule as DecorationFor: "C:/repo/src/" counts changed files under src at any
        // depth.
        var prefix = Normalize(path).TrimEnd('/') + "/";
        return _paths.Keys.Count(candidate =>
            candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<GitChangeRow> ChangeRows()
    {
        var root = Normalize(Repository);
        var rows = new List<GitChangeRow>(_paths.Count);
        foreach (var entry in _paths.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
        {
            var relative = entry.Key;
            // With root C:/repo, C:/repo/src/a.cs becomes src/a.cs and C:/repo itself becomes ".";
            // paths outside the root stay absolute.
            if (root.Length > 0 && relative.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                relative = relative[(root.Length + 1)..];
            else if (root.Length > 0 && string.Equals(relative, root, StringComparison.OrdinalIgnoreCase))
                relative = ".";
            var fullPath = entry.Key.Replace('/', System.IO.Path.DirectorySeparatorChar);
            rows.Add(new GitChangeRow(relative, entry.Value.Label, fullPath));
        }
        return rows;
    }

    public static IReadOnlyList<GitChangeRow> ListedChanges(
        IReadOnlyList<FilesGitSummary> summaries)
    {
        var roots = summaries.Where(summary => summary.Repository.Length > 0).ToList();
        // Folder names are prefixed only when more than one summary has a root, giving e.g.
        // api/src/a.cs and web/src/a.cs.
        var prefixNames = roots.Count > 1;
        var rows = new List<GitChangeRow>();
        foreach (var summary in roots)
        {
            var name = System.IO.Path.GetFileName(summary.Repository.TrimEnd('\\', '/'));
            foreach (var row in summary.ChangeRows())
            {
                var relative = prefixNames && name.Length > 0
                    ? name + "/" + row.RelativePath : row.RelativePath;
                rows.Add(new GitChangeRow(relative, row.StatusLabel, row.FullPath));
            }
        }
        return rows;
    }

    public static string RowLabel(GitChangeRow row)
        => row.StatusLabel + "  " + row.RelativePath;

    private void ReadRows(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var rows) || rows.ValueKind != JsonValueKind.Array)
            return;
        foreach (var item in rows.EnumerateArray())
        {
            var rel = item.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
            // Rows without a path are skipped; a missing status counts as modified.
            if (rel.Length == 0) continue;
            var label = item.TryGetProperty("status", out var s)
                ? s.GetString() ?? "modified" : "modified";
            var state = GitPathState.From(label);
            var full = Normalize(System.IO.Path.IsPathRooted(rel)
                ? rel : System.IO.Path.Combine(Repository, rel));
            // A duplicate path keeps the state with the higher Priority.
            if (!_paths.TryGetValue(full, out var current) || state.Priority > current.Priority)
                _paths[full] = state;
        }
    }

    private static int ReadInt(JsonElement root, string key)
        => root.TryGetProperty(key, out var value) && value.TryGetInt32(out var number) ? number : 0;
    /// <summary>
    /// C:\repo\src\ becomes C:/repo/src, and null becomes "".
    /// </summary>
    internal static string Normalize(string path)
        => (path ?? "").Replace('\\', '/').TrimEnd('/');
}
