using System.Collections.Concurrent;

namespace Rallano;

/// <summary>Workspace roots helper and the file enumerator for the palette's Files section. One walker over the declared roots (never a broader filesystem scan); runs inside the caller's task.</summary>
internal static class ProjectFiles
{
    public sealed record ProjectFile(string Path, string Relative, string RootLabel);

    internal static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    { ".git", "node_modules", "build", "vendor", "third_party", ".venv",
      "__pycache__", ".vs", ".idea", "bin", "obj", "dist", "out", ".tmpcl" };

    // Enumeration cache: repeated FILES opens must not re-walk. Keyed on the root path set; a 30-second TTL covers
    // files that appear later.
    static readonly object CacheGate = new();
    static List<ProjectFile>? _cache;
    static string _cacheKey = "";
    static DateTime _cacheAt;

    /// <summary>Declared workspace roots, kept only if the directory exists and de-duplicated case-insensitively.</summary>
    public static List<string> RootPaths() =>
        ProjectRootRow.Parse(NativeCore.ProjectRootsJson())
                      .Select(r => r.Path)
                      .Where(Directory.Exists)
                      .Distinct(StringComparer.OrdinalIgnoreCase)
                      .ToList();

    /// <summary>All files under the workspace roots, sorted by relative path. Cached for 30s so repeated FILES opens are instant.</summary>
    public static IReadOnlyList<ProjectFile> Enumerate(bool forceRefresh = false)
    {
        var roots = RootPaths();
        // The key depends on root order as well as membership, so reordered roots miss the cache
        // and trigger a fresh walk.
        var key = string.Join("|", roots);
        lock (CacheGate)
        {
            // forceRefresh skips only this read. The fresh result below still replaces the cache.
            if (!forceRefresh && _cache is not null && key == _cacheKey &&
                DateTime.UtcNow - _cacheAt < TimeSpan.FromSeconds(30))
                return _cache;
        }

        // Roots are walked concurrently, so the bag's order is arbitrary until the sort below.
        var found = new ConcurrentBag<ProjectFile>();
        // Roots walk in parallel.
        System.Threading.Tasks.Parallel.ForEach(roots, root =>
        {
            // A drive root such as "C:\" has no file name after trimming, so the full root path
            // becomes its label.
            var rootLabel = Path.GetFileName(root.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : root;
            try { Walk(root, root, rootLabel, found, 0); }
            catch (UnauthorizedAccessException) { } catch (IOException) { }
        });
        // Sorting by Path breaks ties when two roots contain the same relative path, which keeps
        // the order stable. Parallel walkers can overshoot the count check, so the cap is applied
        // again here.
        var ordered = found.OrderBy(f => f.Relative, StringComparer.OrdinalIgnoreCase)
                           .ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                           .Take(20000).ToList();
        lock (CacheGate)
        {
            _cache = ordered;
            _cacheKey = key;
            _cacheAt = DateTime.UtcNow;
        }
        return ordered;
    }

    static void Walk(string root, string dir, string label,
                     ConcurrentBag<ProjectFile> sink, int depth)
    {
        // Depth 0 is the root, so at most 25 directory levels are read. The count is shared across
        // all parallel walkers.
        if (depth > 24 || sink.Count > 20000) return;
        IEnumerable<string> entries;
        try { entries = Directory.EnumerateFileSystemEntries(dir); }
        catch (UnauthorizedAccessException) { return; }
        catch (IOException) { return; }
        foreach (var entry in entries)
        {
            if (sink.Count > 20000) return;
            string name; try { name = Path.GetFileName(entry); } catch { continue; }
            if (string.IsNullOrEmpty(name) || name == "." || name == "..") continue;
            try
            {
                // An entry removed after enumeration throws an IOException here and is skipped.
                var attrs = File.GetAttributes(entry);
                if ((attrs & FileAttributes.ReparsePoint) != 0) continue;   // symlink/junction: never follow
                if ((attrs & FileAttributes.Directory) != 0)
                {
                    // Skipped names match at any depth, case-insensitively, by directory name
                    // only.
                    if (SkipDirs.Contains(name)) continue;
                    Walk(root, entry, label, sink, depth + 1);
                }
                else
                {
                    // Offline placeholders are skipped so listing never triggers hydration.
                    if ((attrs & FileAttributes.Offline) != 0) continue;
                    // Relative paths always use '/', which lets Score compare them against a
                    // slash-normalised needle.
                    var rel = Path.GetRelativePath(root, entry).Replace('\\', '/');
                    sink.Add(new ProjectFile(entry, rel, label));
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
    }

    /// <summary>Ranked fuzzy match over a file list (default: the walked workspace). Open files rank first, then recents, then by filename/relative-path score. A query shorter than two characters lists open items, then recents, then the walked list.</summary>
    public static IReadOnlyList<ProjectFile> Fuzzy(string query,
        IReadOnlyList<ProjectFile>? files = null, IReadOnlyList<string>? recentPaths = null,
        IReadOnlyList<string>? openPaths = null, int limit = 40)
    {
        // A null list triggers Enumerate, which may walk every root if the cache is stale.
        files ??= Enumerate();
        var q = (query ?? "").Trim();
        var recent = recentPaths ?? Array.Empty<string>();
        var open = openPaths ?? Array.Empty<string>();
        bool InOpen(string path) => open.Any(o => string.Equals(o, path, StringComparison.OrdinalIgnoreCase));
        bool InRecent(string path) => recent.Any(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase));

        if (q.Length == 0 || q.Length < 2)
        {
            // Light mix: open files first, then recents, then the top of the walked list. Ranked match only kicks in at 2+ chars.
            var ordered = new List<ProjectFile>();
            // Open or recent paths absent from the file list are dropped. A path in both lists
            // appears once, in the open position.
            foreach (var o in open) Add(o);
            foreach (var r in recent) Add(r);
            if (ordered.Count < limit)
                foreach (var f in files)
                {
                    if (ordered.Count >= limit) break;
                    if (!ordered.Any(o => string.Equals(o.Path, f.Path, StringComparison.OrdinalIgnoreCase)))
                        ordered.Add(f);
                }
            // Open and recent items alone can exceed the limit.
            return ordered.Take(limit).ToList();
            void Add(string path)
            {
                var hit = files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
                if (hit is null || ordered.Any(o => string.Equals(o.Path, hit.Path, StringComparison.OrdinalIgnoreCase))) return;
                ordered.Add(hit);
            }
        }

        var needle = q.Replace('\\', '/');
        // The tier (open 2, recent 1, else 0) outranks any score. Ties go to the shorter relative
        // path, then alphabetical order.
        return files.Select(f => (File: f, Score: Score(f, needle)))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => InOpen(x.File.Path) ? 2 : InRecent(x.File.Path) ? 1 : 0)
            .ThenByDescending(x => x.Score)
            .ThenBy(x => x.File.Relative.Length)
            .ThenBy(x => x.File.Relative, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .Select(x => x.File)
            .ToList();
    }

    /// <summary>
    /// For needle "main.cs" and "src/Main.cs" the name matches exactly, giving 1000. "src/main"
    /// only matches inside the relative path, giving 300.
    /// </summary>
    static int Score(ProjectFile file, string needle)
    {
        var name = Path.GetFileName(file.Path);
        var rel = file.Relative.Replace('\\', '/');
        if (name.Equals(needle, StringComparison.OrdinalIgnoreCase)) return 1000;
        if (name.StartsWith(needle, StringComparison.OrdinalIgnoreCase)) return 800;
        if (rel.EndsWith(needle, StringComparison.OrdinalIgnoreCase)) return 700;
        if (name.Contains(needle, StringComparison.OrdinalIgnoreCase)) return 500;
        if (rel.Contains(needle, StringComparison.OrdinalIgnoreCase)) return 300;
        if (FuzzySubsequence(name, needle) || FuzzySubsequence(rel, needle)) return 100;
        return 0;
    }

    /// <summary>
    /// The needle must be non-empty; Fuzzy only calls this with two or more characters. "pfs"
    /// matches "ProjectFiles.cs" as p, F, s in order.
    /// </summary>
    static bool FuzzySubsequence(string haystack, string needle)
    {
        var n = 0;
        foreach (var ch in haystack)
        {
            if (char.ToLowerInvariant(ch) == char.ToLowerInvariant(needle[n]) && ++n >= needle.Length) return true;
        }
        return false;
    }
}

/// <summary>One declared workspace root.</summary>
internal sealed class ProjectRootRow
{
    public string Path { get; init; } = "";

    /// <summary>
    /// Blank input or a non-array gives no rows; entries without a string path are skipped.
    /// Malformed JSON throws from JsonDocument.Parse.
    /// </summary>
    public static List<ProjectRootRow> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        using var document = System.Text.Json.JsonDocument.Parse(json);
        return ScopeRows.Paths(document.RootElement).Select(path => new ProjectRootRow { Path = path }).ToList();
    }
}
