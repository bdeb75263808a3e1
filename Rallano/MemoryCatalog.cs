/*
 * Builds one list of memory documents from three sources: a JSON index snapshot, markdown files on
 * disk, and hosted entries. Roots picks the folders to read, and Scan goes through the handoff,
 * plans, blueprints and rules folders under each one. Every markdown file goes through Add, which
 * reads a capped prefix, strips front matter and derives the title, summary and search text. All
 * collectors share one document list and one set of seen full paths, so MaxDocuments caps the
 * total across roots and a file reachable twice is added once. Merge combines local rows with
 * hosted ones, and Counts, Latest, Frequent and Search query the finished list.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rallano;

// Local memory documents. Scans the stores on disk; every file read is capped and
// IO failures are handled.
internal static class MemoryCatalog
{
    /// <summary>
    /// Add checks this count before each insert, so Scan's result never grows past it; once it is
    /// reached, later kinds in the current root and all later roots are dropped.
    /// </summary>
    public const int MaxDocuments = 1500;
    /// <summary>
    /// Title, summary, project and search text come only from this many leading bytes, so content
    /// past them is not searchable.
    /// </summary>
    const int PrefixBytes = 8192;

    /// <summary>
    /// Folder names under plans/ that ProjectFromRelative skips as status folders when it looks for
    /// a project name; matching ignores case.
    /// </summary>
    static readonly HashSet<string> PlanStatus = new(StringComparer.OrdinalIgnoreCase)
    {
        "draft", "backlog", "in_queue", "in_progress", "done"
    };

    // Reads the rows of the named collection from a local index snapshot. Rows
    // outside that collection are ignored.
    public static IReadOnlyList<MemoryDocument> FromLocalIndex(string? json, string collection = "items")
    {
        // Null, empty or whitespace input yields an empty list rather than a parse error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<MemoryDocument>();
        }
        var docs = new List<MemoryDocument>();
        JsonDocument parsed;
        // Malformed JSON returns an empty list, and the parsed document is handed to a using so it
        // is disposed on every later return.
        try { parsed = JsonDocument.Parse(json); } catch (JsonException) { return docs; }
        using var document = parsed;
        // A missing collection property, or one that is not an array, gives no rows.
        if (!document.RootElement.TryGetProperty(collection, out var rows)
            || rows.ValueKind != JsonValueKind.Array)
        {
            return docs;
        }
        foreach (var row in rows.EnumerateArray())
        {
            // A missing field, or one that is not a string, reads as "", so a row without a path
            // gets an empty Id and Path.
            string Text(string name) =>
                row.TryGetProperty(name, out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString() ?? "" : "";
            var path = Text("path");
            var title = Text("title");
            var project = Text("project");
            var kind = Text("kind");
            var snippet = Text("snippet");
            var when = DateTimeOffset.MinValue;
            // If updated_at is missing or unparsable, TryParse leaves when at its default,
            // DateTimeOffset.MinValue; a timestamp without an offset is read as UTC.
            DateTimeOffset.TryParse(Text("updated_at"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out when);
            // storage equal to "db_only" in any case marks the row Archived, otherwise Local;
            // SearchText joins the fields with single spaces.
            docs.Add(new MemoryDocument
            {
                Id = path,
                Path = path,
                Project = project,
                Kind = kind,
                Title = title,
                Summary = snippet,
                When = when,
                Origin = string.Equals(Text("storage"), "db_only",
                    StringComparison.OrdinalIgnoreCase)
                    ? MemoryOrigin.Archived : MemoryOrigin.Local,
                SearchText = string.Join(' ', project, kind, title, snippet, path)
            });
        }
        return docs;
    }

    // The roots a memory view may scan: user (.rallano), the user's knowledge
    // folders, and each project's .rallano plus its memory sibling.
    public static IReadOnlyList<string> Roots(
        IEnumerable<string>? projectRoots, IEnumerable<string>? knowledgePaths)
    {
        var roots = new List<string>();
        // Keeps only folders that exist, stored as absolute paths and compared ignoring case, so
        // the same folder reached through a relative path or different casing is listed once, in
        // first-seen order.
        void Add(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            // Malformed or inaccessible paths are skipped rather than aborting the whole list.
            try
            {
                if (!Directory.Exists(path))
                {
                    return;
                }
                var full = Path.GetFullPath(path);
                if (roots.Exists(existing => string.Equals(existing, full, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                roots.Add(full);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException) { }
        }

        // The per-user store is added first, so it is scanned before knowledge folders and
        // projects.
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RallanoGPT", ".rallano"));
        if (knowledgePaths is not null)
        {
            foreach (var path in knowledgePaths)
            {
                Add(path);
            }
        }
        if (projectRoots is not null)
        {
            foreach (var root in projectRoots)
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }
                Add(Path.Combine(root, ".rallano"));
                try
                {
                    // The sibling is the project's parent joined with ".md": for a root /work/app
                    // this adds /work/.md. A root with no parent is skipped.
                    var parent = Directory.GetParent(root)?.FullName;
                    if (!string.IsNullOrWhiteSpace(parent))
                    {
                        Add(Path.Combine(parent, ".md"));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or ArgumentException) { }
            }
        }
        return roots;
    }

    public static IReadOnlyList<MemoryDocument> Scan(IEnumerable<string> roots)
    {
        var docs = new List<MemoryDocument>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            // The cap is checked per root as well as inside every collector.
            if (docs.Count >= MaxDocuments)
            {
                break;
            }
            try
            {
                // Collectors run in this fixed order, so when the cap is hit, handoffs survive
                // ahead of plans, blueprints and rules.
                CollectHandoffs(Path.Combine(root, "handoff"), docs, seen);
                CollectPlans(Path.Combine(root, "plans"), docs, seen);
                CollectFlat(Path.Combine(root, "blueprints"), "blueprint", docs, seen);
                CollectFlat(Path.Combine(root, "rules"), "rule", docs, seen);
            }
            // Only IO and permission failures are swallowed; anything else surfaces.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return docs;
    }

    /// <summary>
    /// Groups by Kind ignoring case; each key keeps the spelling of the first document seen in its
    /// group.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Counts(IEnumerable<MemoryDocument> documents) =>
        documents.GroupBy(document => document.Kind, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<MemoryProjectRow> Latest(
        IReadOnlyList<MemoryDocument> docs, int take = 10)
    {
        // Projects with the newest document come first, and ties sort by project name. Documents
        // without a project never appear because Group drops them.
        return Group(docs).OrderByDescending(row => row.Latest)
            .ThenBy(row => row.Project, StringComparer.OrdinalIgnoreCase).Take(take).ToList();
    }

    public static IReadOnlyList<MemoryProjectRow> Frequent(
        IReadOnlyList<MemoryDocument> docs, int take = 10)
    {
        // Same as Latest, but ranked by how many documents each project holds.
        return Group(docs).OrderByDescending(row => row.Count)
            .ThenBy(row => row.Project, StringComparer.OrdinalIgnoreCase).Take(take).ToList();
    }

    public static IReadOnlyList<string> Terms(string query)
    {
        var terms = new List<string>();
        if (string.IsNullOrWhiteSpace(query))
        {
            return terms;
        }
        // A quoted phrase is captured in group 1 without its quotes; otherwise any run of
        // non-whitespace is a term. For plan "open issues" x the terms are plan, open issues and
        // x. An unclosed quote stays in its token, so "abc yields the term "abc with the quote.
        var quoted = new Regex("\"([^\"]+)\"|(\\S+)");
        foreach (Match match in quoted.Matches(query))
        {
            var value = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            // A quoted phrase padded with spaces is trimmed, and one made only of spaces becomes
            // empty and is dropped.
            value = value.Trim();
            if (value.Length > 0)
            {
                terms.Add(value);
            }
        }
        return terms;
    }

    public static IReadOnlyList<MemoryDocument> Search(
        IReadOnlyList<MemoryDocument> docs, string query, int take = 40)
    {
        var terms = Terms(query);
        // An empty query returns nothing rather than every document.
        if (terms.Count == 0)
        {
            return Array.Empty<MemoryDocument>();
        }
        // Every term must appear as a case-insensitive substring of SearchText (AND semantics);
        // matches come newest first, at most take of them.
        return docs
            .Where(doc => terms.All(term => doc.SearchText.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(doc => doc.When)
            .Take(take)
            .ToList();
    }

    // Local wins; a hosted row is kept only when no local row already covers the
    // same project + title.
    public static IReadOnlyList<MemoryDocument> Merge(
        IReadOnlyList<MemoryDocument> local, IReadOnlyList<MemoryDocument> hosted)
    {
        // Keys are project, newline, title, compared ignoring case. Local rows are all kept even
        // if they repeat each other, while a hosted row is also dropped when an earlier hosted row
        // had the same key.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<MemoryDocument>();
        foreach (var doc in local)
        {
            keys.Add(Key(doc));
            merged.Add(doc);
        }
        foreach (var doc in hosted)
        {
            if (keys.Add(Key(doc)))
            {
                merged.Add(doc);
            }
        }
        return merged;
    }

    public static MemoryDocument FromHosted(ProjectMemoryEntry entry)
    {
        // An unparsable CreatedAt gives MinValue, and empty title, project and kind fall back to
        // the entry Id, "memory" and "memory".
        var when = DateTimeOffset.TryParse(entry.CreatedAt, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : DateTimeOffset.MinValue;
        var title = entry.Title.Length > 0 ? entry.Title : entry.Id;
        var project = entry.Project.Length > 0 ? entry.Project : "memory";
        var kind = entry.Kind.Length > 0 ? entry.Kind : "memory";
        return new MemoryDocument
        {
            Id = "shared:" + project + ":" + entry.Id,
            Project = project,
            Kind = kind,
            Title = title,
            Summary = entry.Summary,
            When = when,
            Origin = MemoryOrigin.Shared,
            SearchText = project + "\n" + title + "\n" + entry.Summary
        };
    }

    public static string ReadBody(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }
        try
        {
            // A missing file or a reparse point gives "", as do IO and permission failures below.
            if (!File.Exists(path) || IsReparse(path))
            {
                return "";
            }
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite);
            // Reads at most 256 KiB and decodes only the bytes actually returned by Read.
            var take = (int)Math.Min(fs.Length, 256 * 1024);
            var buf = new byte[take];
            var read = fs.Read(buf, 0, take);
            var text = Encoding.UTF8.GetString(buf, 0, read);
            // UTF8.GetString keeps a byte order mark as U+FEFF, so it is removed here.
            if (text.Length > 0 && text[0] == '\ufeff')
            {
                text = text.Substring(1);
            }
            // A file longer than the bytes requested gets an ellipsis marker to show the text is
            // cut.
            if (fs.Length > take)
            {
                text += "\n\n…";
            }
            return text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>
    /// The three known kinds map to fixed labels, any other non-blank kind is uppercased ("rule"
    /// gives "RULE"), and a null or blank kind shows "MEMORY".
    /// </summary>
    public static string KindLabel(string? kind) => (kind ?? "").ToLowerInvariant() switch
    {
        "handoff" => "HANDOFF",
        "plan" => "PLAN",
        "blueprint" => "BLUEPRINT",
        _ => !string.IsNullOrWhiteSpace(kind) ? kind.ToUpperInvariant() : "MEMORY"
    };

    /// <summary>
    /// Every origin other than Shared and Archived, Local included, shows as LOCAL.
    /// </summary>
    public static string OriginLabel(MemoryOrigin origin) => origin switch
    {
        MemoryOrigin.Shared => "SHARED",
        MemoryOrigin.Archived => "ARCHIVED",
        _ => "LOCAL"
    };

    private static string Key(MemoryDocument doc) => doc.Project + "\n" + doc.Title;

    /// <summary>
    /// Documents with an empty project are left out. The display name comes from the first document
    /// in each case-insensitive group, and Latest is the newest When in it.
    /// </summary>
    private static IEnumerable<MemoryProjectRow> Group(IReadOnlyList<MemoryDocument> docs)
    {
        return docs
            .Where(doc => doc.Project.Length > 0)
            .GroupBy(doc => doc.Project, StringComparer.OrdinalIgnoreCase)
            .Select(group => new MemoryProjectRow
            {
                Project = group.First().Project,
                Latest = group.Max(doc => doc.When),
                Count = group.Count()
            });
    }

    /// <summary>
    /// Handles two layouts. A subfolder names the project, and every .md directly inside it is a
    /// handoff. A .md file lying directly in handoff/ takes its project from front matter, else
    /// "handoff". Dot-named entries are skipped by Enumerate.
    /// </summary>
    private static void CollectHandoffs(string folder, List<MemoryDocument> docs,
        HashSet<string> seen)
    {
        if (!Directory.Exists(folder) || IsReparse(folder))
        {
            return;
        }
        foreach (var entry in Enumerate(folder))
        {
            if (docs.Count >= MaxDocuments)
            {
                return;
            }
            if (IsReparse(entry))
            {
                continue;
            }
            if (Directory.Exists(entry))
            {
                var project = Path.GetFileName(entry);
                foreach (var file in EnumerateFiles(entry))
                {
                    if (docs.Count >= MaxDocuments)
                    {
                        return;
                    }
                    // No prefix is passed here because the project comes from the folder name; Add
                    // reads the prefix itself.
                    Add(file, project, "handoff", MemoryOrigin.Local, docs, seen);
                }
                continue;
            }
            if (entry.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            {
                var prefix = ReadPrefix(entry);
                Add(entry, ProjectFromBody(prefix) ?? "handoff", "handoff",
                    MemoryOrigin.Local, docs, seen, prefix);
            }
        }
    }

    private static void CollectPlans(string folder, List<MemoryDocument> docs,
        HashSet<string> seen)
    {
        if (!Directory.Exists(folder) || IsReparse(folder))
        {
            return;
        }
        // Depth 0 is plans/ itself. Files are read at depths 0 to 3, and folders are entered only
        // below depth 3, so plans/a/b/c is the deepest folder scanned.
        Walk(folder, 0);

        void Walk(string dir, int depth)
        {
            if (docs.Count >= MaxDocuments || depth > 3 || IsReparse(dir))
            {
                return;
            }
            // Files here. A plan is keyed by the first non-status folder under
            // plans/, else by the project its front matter declares.
            foreach (var file in EnumerateFiles(dir))
            {
                if (docs.Count >= MaxDocuments)
                {
                    return;
                }
                var prefix = ReadPrefix(file);
                // plans/acme/in_progress/x.md gives "acme", and plans/done/acme/x.md skips done
                // and also gives "acme". A file directly in plans/ uses front matter, else
                // "plans".
                var project = ProjectFromRelative(file, folder)
                    ?? ProjectFromBody(prefix) ?? "plans";
                Add(file, project, "plan", OriginForPlan(file, folder), docs, seen, prefix);
            }
            if (depth == 3)
            {
                return;
            }
            // Only subfolders are walked; reparse folders are rejected at the top of Walk.
            foreach (var sub in Enumerate(dir).Where(Directory.Exists))
            {
                Walk(sub, depth + 1);
            }
        }
    }

    /// <summary>
    /// Only .md files directly in the folder are read, and the project falls back to the file name
    /// without extension.
    /// </summary>
    private static void CollectFlat(string folder, string kind, List<MemoryDocument> docs,
        HashSet<string> seen)
    {
        if (!Directory.Exists(folder) || IsReparse(folder))
        {
            return;
        }
        foreach (var file in EnumerateFiles(folder))
        {
            if (docs.Count >= MaxDocuments)
            {
                return;
            }
            var prefix = ReadPrefix(file);
            Add(file, ProjectFromBody(prefix) ?? Path.GetFileNameWithoutExtension(file),
                kind, MemoryOrigin.Local, docs, seen, prefix);
        }
    }

    private static void Add(string file, string project, string kind, MemoryOrigin origin,
        List<MemoryDocument> docs, HashSet<string> seen, string? prefix = null)
    {
        // The file must not be a reparse point, must exist and must be at most 2,000,000 bytes
        // before any content is read.
        if (docs.Count >= MaxDocuments || IsReparse(file))
        {
            return;
        }
        string full;
        try
        {
            if (!File.Exists(file))
            {
                return;
            }
            if (new FileInfo(file).Length > 2_000_000)
            {
                return;
            }
            full = Path.GetFullPath(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }
        // Deduplication uses the full path, ignoring case, so the first collector to reach a file
        // fixes its project, kind and origin.
        if (!seen.Add(full))
        {
            return;
        }
        prefix ??= ReadPrefix(full);
        // Callers pass the unstripped prefix to ProjectFromBody because the project line lives in
        // front matter. Title, summary and search text use the stripped body.
        var body = StripFrontMatter(prefix);
        var title = TitleOf(body, full);
        var summary = SummaryOf(body);
        DateTimeOffset when;
        try
        {
            // The last write time in UTC serves as the document time; an IO failure here leaves
            // MinValue.
            when = File.GetLastWriteTimeUtc(full);
        }
        catch (IOException)
        {
            when = DateTimeOffset.MinValue;
        }
        docs.Add(new MemoryDocument
        {
            Id = full,
            Project = project,
            Kind = kind,
            Title = title,
            Summary = summary,
            When = when,
            Path = full,
            Origin = origin,
            SearchText = project + "\n" + title + "\n" + summary + "\n" + body
        });
    }

    // Plans carry a status folder between the token folder and the leaf file
    // (plans/<token>/<status>/<plan-id>.md): an entry sitting under done/ on any
    // segment is archived, wherever status folders nest.
    private static MemoryOrigin OriginForPlan(string file, string plansRoot)
    {
        // Every segment of the path relative to plans/, file name included, is checked, so
        // plans/acme/done/p.md and plans/done/acme/p.md are both Archived.
        foreach (var segment in Path.GetRelativePath(plansRoot, file)
                     .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            if (segment.Equals("done", StringComparison.OrdinalIgnoreCase))
            {
                return MemoryOrigin.Archived;
            }
        }
        return MemoryOrigin.Local;
    }

    private static string? ProjectFromRelative(string file, string plansRoot)
    {
        // Uses the file's folder, so a file directly in plans/ gives "." and no project.
        var relative = Path.GetRelativePath(plansRoot, Path.GetDirectoryName(file) ?? plansRoot);
        if (relative is "." or "")
        {
            return null;
        }
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar,
                     Path.AltDirectorySeparatorChar))
        {
            if (segment is "." or "" || PlanStatus.Contains(segment))
            {
                continue;
            }
            return segment;
        }
        return null;
    }

    private static string? ProjectFromBody(string body)
    {
        // Multiline match for a line starting exactly with lowercase "project:", with an optional
        // quote, capturing letters, digits and _ . / -. Any line in the prefix counts, not only
        // front matter. For project: "acme/web/" the result after trimming is acme/web, and a
        // value of only "/" gives null.
        var match = Regex.Match(body, @"(?m)^project:\s*[""']?([A-Za-z0-9_./-]+)");
        if (!match.Success)
        {
            return null;
        }
        var value = match.Groups[1].Value.Trim().TrimEnd('/');
        return value.Length > 0 ? value : null;
    }

    /// <summary>
    /// Returns the first line that starts with "# " after trimming; "## x" does not match. Falls
    /// back to the file name without extension.
    /// </summary>
    private static string TitleOf(string body, string path)
    {
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.Trim().TrimEnd('\r');
            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                return line.Substring(2).Trim();
            }
        }
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// Joins the first paragraph of non-heading lines with single spaces, skipping leading blank
    /// lines and any line starting with '#'. It stops at the first blank line after some text, or
    /// at 280 characters. Lines of 200 and 150 characters make 351, which is cut to 277 plus "...",
    /// exactly 280.
    /// </summary>
    private static string SummaryOf(string body)
    {
        var summary = new StringBuilder();
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.Trim().TrimEnd('\r');
            if (line.Length == 0)
            {
                if (summary.Length > 0)
                {
                    break;
                }
                continue;
            }
            if (line.StartsWith('#'))
            {
                continue;
            }
            if (summary.Length > 0)
            {
                summary.Append(' ');
            }
            summary.Append(line);
            if (summary.Length >= 280)
            {
                break;
            }
        }
        var text = summary.ToString();
        return text.Length <= 280 ? text : text.Substring(0, 277) + "...";
    }

    /// <summary>
    /// Strips only when the body starts with "---" and a later line starts with "---"; without that
    /// closing fence the body is returned whole. "---\nproject: a\n---\r\n# T" becomes "# T", and
    /// the CR and LF after the fence are both skipped.
    /// </summary>
    private static string StripFrontMatter(string body)
    {
        if (!body.StartsWith("---", StringComparison.Ordinal))
        {
            return body;
        }
        const string StartMarker = "---";
        const string EndMarker = "\n---";
        var closing = body.IndexOf(EndMarker, StartMarker.Length, StringComparison.Ordinal);
        if (closing < 0)
        {
            return body;
        }
        var afterFence = closing + EndMarker.Length;
        if (afterFence < body.Length && body[afterFence] == '\r')
        {
            afterFence++;
        }
        if (afterFence < body.Length && body[afterFence] == '\n')
        {
            afterFence++;
        }
        return afterFence <= body.Length ? body[afterFence..] : "";
    }

    // Fixed size, never the whole file.
    private static string ReadPrefix(string path)
    {
        // Failures return "", so an unreadable file is treated as empty and its title falls back
        // to the file name.
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite);
            var take = (int)Math.Min(PrefixBytes, fs.Length);
            var buf = new byte[take];
            var read = fs.Read(buf, 0, take);
            var text = Encoding.UTF8.GetString(buf, 0, read);
            if (text.Length > 0 && text[0] == '\ufeff')
            {
                text = text.Substring(1);
            }
            return text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    // A reparse point is not followed.
    private static bool IsReparse(string path)
    {
        try
        {
            // Any failure counts as a reparse point, so a missing or inaccessible path makes every
            // caller skip it.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException)
        {
            return true;
        }
    }

    private static IEnumerable<string> Enumerate(string folder)
    {
        try
        {
            // ToList runs inside the try, so enumeration errors are caught here and return an
            // empty list instead of surfacing in the caller's loop. Dot-named files and folders
            // are left out.
            return Directory.EnumerateFileSystemEntries(folder)
                .Where(path => !Path.GetFileName(path).StartsWith('.'))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static IEnumerable<string> EnumerateFiles(string folder)
    {
        try
        {
            // Lists only *.md files directly in the folder, without recursion, and leaves out
            // dot-named ones.
            return Directory.EnumerateFiles(folder, "*.md")
                .Where(path => !Path.GetFileName(path).StartsWith('.'))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }
}
