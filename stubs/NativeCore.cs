// Stands in for the app's native core library, which is not part of this source. It is a small
// working replacement: project roots and knowledge folders come from workspace.json under
// LocalApplicationData/RallanoGPT, git work runs through the git command line, project search and
// the local memory index are done here, and augmentation settings are kept in augmentations.json.
// The license server, plugin host, augmentation provider, keyring and team memory are plain
// stand-ins: they refuse, or report that there is nothing.
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Rallano;

internal static class NativeCore
{
    private const string WorkspaceFile = "workspace.json";
    private const string IndexFile = "local-memory-index.json";
    private const string AugmentationFile = "augmentations.json";
    private const string NoTeamMemory = "Team memory needs sign-in to the shared service, which this build does not include.";
    private const string NoLicenseServer = "The license server is not part of this build; Rallano stays in Community.";
    private const string NoPlugins = "No plugins are installed.";
    private const string NoProvider = "No augmentation provider is available in this build.";

    private static readonly object SearchGate = new();
    private static CancellationTokenSource _search = new();
    private static string _repository = "";

    /// <summary>The "roots" array of workspace.json, or "[]" when there is none.</summary>
    public static string ProjectRootsJson() => WorkspaceArray("roots");

    /// <summary>The "knowledge" array of workspace.json, or "[]" when there is none.</summary>
    public static string KnowledgeJson() => WorkspaceArray("knowledge");

    private static string WorkspaceArray(string key)
        => ReadSettings(WorkspaceFile)?[key] is JsonArray list ? list.ToJsonString() : "[]";

    public static string GitReposJson()
    {
        var repos = Repositories().Select(path =>
        {
            var status = ReadStatus(path, out _);
            return new
            {
                path,
                name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path)),
                local = status?.Entries ?? 0,
                ahead = status?.Ahead ?? 0,
                behind = status?.Behind ?? 0
            };
        }).ToList();
        return JsonSerializer.Serialize(new { ok = true, repos });
    }

    /// <summary>Selects the repository that holds the folder: its top, as git gives it.</summary>
    public static void GitSelectRepo(string path) => _repository = TopLevel(path ?? "") ?? path ?? "";

    public static string GitStatusJson()
    {
        var repo = SelectedRepository();
        if (repo is null) return Fail("No git repository among the project roots.");
        var status = ReadStatus(repo, out var error);
        if (status is null) return Fail(error);
        var (additions, deletions) = LineCounts(repo);
        return JsonSerializer.Serialize(new
        {
            ok = true,
            repo,
            branch = status.Branch,
            ahead = status.Ahead,
            behind = status.Behind,
            changes = status.Changes,
            staged = status.Staged,
            conflicts = status.Conflicts,
            additions,
            deletions
        });
    }

    /// <summary>
    /// Runs one source-control action on the selected repository. No policy here asks for
    /// approval, so the approval marker is accepted and not needed.
    /// </summary>
    public static string GitActionJson(string action, string arg1 = "", string approval = "")
    {
        var repo = SelectedRepository();
        if (repo is null) return Fail("No git repository among the project roots.");
        return action switch
        {
            "branch" => Branches(repo),
            "fetch" => Done(Git(repo, "fetch")),
            "pull" => Done(Git(repo, "pull")),
            "push" => Done(Git(repo, "push")),
            "add" => Done(Git(repo, "add", "--", arg1)),
            "unstage" => Done(Git(repo, "reset", "-q", "--", arg1)),
            // An untracked file has nothing to restore, so discarding it removes it.
            "discard" => Done(Git(repo, "ls-files", "--error-unmatch", "--", arg1).Code == 0
                ? Git(repo, "checkout", "--", arg1) : Git(repo, "clean", "-f", "-q", "--", arg1)),
            "switch" => Done(Switch(repo, arg1)),
            "commit" => Done(Git(repo, "commit", "-m", arg1)),
            _ => Fail($"Unknown git action: {action}")
        };
    }

    private sealed record GitResult(int Code, string Output, string Error)
    {
        public string Message => Error.Trim() is { Length: > 0 } error ? error
            : Output.Trim() is { Length: > 0 } output ? output : $"git exited with code {Code}.";
    }

    private sealed class GitStatus
    {
        public string Branch = "";
        public int Ahead, Behind, Entries;
        public List<object> Changes = [], Staged = [], Conflicts = [];
    }

    private static GitResult Git(string repo, params string[] args)
    {
        var start = new ProcessStartInfo("git")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        start.ArgumentList.Add("-C");
        start.ArgumentList.Add(repo);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // A remote that wants a password fails instead of waiting for a prompt nobody sees.
        start.Environment["GIT_TERMINAL_PROMPT"] = "0";
        try
        {
            using var process = Process.Start(start)!;
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(TimeSpan.FromMinutes(2)))
            {
                process.Kill(entireProcessTree: true);
                return new(-1, "", $"git {args[0]} timed out.");
            }
            return new(process.ExitCode, output.Result, error.Result);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return new(-1, "", "git could not be started: " + e.Message);
        }
    }

    private static string Done(GitResult result)
        => result.Code == 0 ? JsonSerializer.Serialize(new { ok = true }) : Fail(result.Message);

    /// <summary>Each project root that lies in a git work tree gives its top folder, once.</summary>
    private static List<string> Repositories()
    {
        var repos = new List<string>();
        foreach (var root in ProjectFiles.RootPaths())
            if (TopLevel(root) is { } top && !repos.Contains(top, StringComparer.OrdinalIgnoreCase)) repos.Add(top);
        return repos;
    }

    /// <summary>The top folder of the git work tree that holds the folder, or null.</summary>
    private static string? TopLevel(string folder)
    {
        // git -C "" would run in the working directory.
        if (folder.Length == 0) return null;
        var result = Git(folder, "rev-parse", "--show-toplevel");
        return result.Code == 0 && result.Output.Trim().Length > 0 ? Path.GetFullPath(result.Output.Trim()) : null;
    }

    private static string? SelectedRepository()
        => _repository.Length > 0 && Directory.Exists(_repository) ? _repository : Repositories().FirstOrDefault();

    private static GitStatus? ReadStatus(string repo, out string error)
    {
        var result = Git(repo, "status", "--porcelain=v2", "--branch", "--untracked-files=all", "-z");
        error = result.Code == 0 ? "" : result.Message;
        if (result.Code != 0) return null;
        var status = new GitStatus();
        var fields = result.Output.Split('\0');
        for (var i = 0; i < fields.Length; i++)
        {
            var field = fields[i];
            if (field.StartsWith("# branch.head ", StringComparison.Ordinal))
                status.Branch = field["# branch.head ".Length..];
            else if (field.StartsWith("# branch.ab ", StringComparison.Ordinal))
            {
                var counts = field["# branch.ab ".Length..].Split(' ');
                status.Ahead = int.Parse(counts[0].TrimStart('+'));
                status.Behind = int.Parse(counts[1].TrimStart('-'));
            }
            else if (field.StartsWith("1 ", StringComparison.Ordinal) || field.StartsWith("2 ", StringComparison.Ordinal))
            {
                // "1 XY sub mH mI mW hH hI path"; a rename ("2 ...") has a score field before the
                // path and its old path in the next field.
                var parts = field.Split(' ', field[0] == '1' ? 9 : 10);
                if (field[0] == '2') i++;
                var xy = parts[1];
                if (xy[0] != '.') status.Staged.Add(new { path = parts[^1], status = StatusWord(xy[0]) });
                if (xy[1] != '.') status.Changes.Add(new { path = parts[^1], status = StatusWord(xy[1]) });
                status.Entries++;
            }
            else if (field.StartsWith("u ", StringComparison.Ordinal))
            {
                status.Conflicts.Add(new { path = field.Split(' ', 11)[^1], status = "conflict" });
                status.Entries++;
            }
            else if (field.StartsWith("? ", StringComparison.Ordinal))
            {
                status.Changes.Add(new { path = field[2..], status = "untracked" });
                status.Entries++;
            }
        }
        return status;
    }

    private static string StatusWord(char code) => code switch
    {
        'A' => "added",
        'D' => "deleted",
        'R' => "renamed",
        'C' => "copied",
        'T' => "type changed",
        _ => "modified"
    };

    /// <summary>Lines added and removed against HEAD; a repository without commits gives zeros.</summary>
    private static (int Additions, int Deletions) LineCounts(string repo)
    {
        var result = Git(repo, "diff", "--numstat", "HEAD");
        int additions = 0, deletions = 0;
        if (result.Code != 0) return (0, 0);
        foreach (var line in result.Output.Split('\n'))
        {
            var parts = line.Split('\t');
            if (parts.Length < 3) continue;
            additions += int.TryParse(parts[0], out var added) ? added : 0;
            deletions += int.TryParse(parts[1], out var removed) ? removed : 0;
        }
        return (additions, deletions);
    }

    private static string Branches(string repo)
    {
        var result = Git(repo, "for-each-ref", "--format=%(HEAD)%09%(refname)", "refs/heads", "refs/remotes");
        if (result.Code != 0) return Fail(result.Message);
        var branches = new List<object>();
        foreach (var line in result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\t', 2);
            if (parts.Length < 2 || parts[1].EndsWith("/HEAD", StringComparison.Ordinal)) continue;
            var remote = parts[1].StartsWith("refs/remotes/", StringComparison.Ordinal);
            var name = parts[1][(remote ? "refs/remotes/" : "refs/heads/").Length..];
            branches.Add(new { name, current = parts[0] == "*", remote });
        }
        return JsonSerializer.Serialize(new { ok = true, branches });
    }

    /// <summary>
    /// A local branch is checked out; a remote one ("origin/feature/x") gets a local branch
    /// ("feature/x") that tracks it.
    /// </summary>
    private static GitResult Switch(string repo, string branch)
    {
        if (Git(repo, "show-ref", "--verify", "--quiet", "refs/heads/" + branch).Code != 0
            && Git(repo, "show-ref", "--verify", "--quiet", "refs/remotes/" + branch).Code == 0)
            return Git(repo, "switch", "--track", branch);
        return Git(repo, "switch", branch);
    }

    /// <summary>
    /// Searches the text files under the given roots. Hits are one per matching line, with the
    /// full file path; "truncated" is set when more lines matched than max_results.
    /// </summary>
    public static string ProjectSearchJson(string command)
    {
        CancellationToken token;
        lock (SearchGate)
        {
            _search = new CancellationTokenSource();
            token = _search.Token;
        }
        try
        {
            using var document = JsonDocument.Parse(command);
            var root = document.RootElement;
            Regex pattern;
            try
            {
                pattern = SearchText.Pattern(Str(root, "query"), new SearchOptions(
                    Flag(root, "match_case"), Flag(root, "whole_word"), Flag(root, "is_regex")));
            }
            catch (ArgumentException e)
            {
                return Fail("Invalid pattern: " + e.Message);
            }
            var include = Globs(Str(root, "include"));
            var exclude = Globs(Str(root, "exclude"));
            var max = root.TryGetProperty("max_results", out var m) && m.TryGetInt32(out var n) && n > 0 ? n : 500;
            var roots = root.TryGetProperty("roots", out var r) && r.ValueKind == JsonValueKind.Array
                ? r.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToList()
                : [];
            var hits = new List<object>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var truncated = false;
            foreach (var folder in roots.Where(Directory.Exists))
            {
                var top = Path.GetFullPath(folder);
                foreach (var file in SearchFiles(top, top, include, exclude, token))
                {
                    if (!seen.Add(file)) continue;
                    truncated = SearchFile(file, pattern, hits, max, token);
                    if (truncated) break;
                }
                if (truncated) break;
            }
            return JsonSerializer.Serialize(new { ok = true, hits, truncated });
        }
        catch (OperationCanceledException)
        {
            return Fail("Search cancelled.");
        }
        catch (RegexMatchTimeoutException)
        {
            return Fail("The pattern took too long to match; search stopped.");
        }
        catch (JsonException e)
        {
            return Fail(e.Message);
        }
    }

    public static void ProjectSearchCancel()
    {
        lock (SearchGate) _search.Cancel();
    }

    private static IEnumerable<string> SearchFiles(string root, string dir, List<Regex> include, List<Regex> exclude, CancellationToken token)
    {
        List<string> entries;
        try { entries = Directory.EnumerateFileSystemEntries(dir).Order(StringComparer.OrdinalIgnoreCase).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { yield break; }
        foreach (var entry in entries)
        {
            token.ThrowIfCancellationRequested();
            FileAttributes attributes;
            try { attributes = File.GetAttributes(entry); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
            var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
            if (exclude.Count > 0 && GlobMatch(exclude, relative)) continue;
            if ((attributes & FileAttributes.Directory) != 0)
            {
                if (ProjectFiles.SkipDirs.Contains(Path.GetFileName(entry))) continue;
                foreach (var file in SearchFiles(root, entry, include, exclude, token)) yield return file;
            }
            else if (include.Count == 0 || GlobMatch(include, relative))
                yield return entry;
        }
    }

    /// <summary>Adds the file's matching lines; true when the cap is reached with more to come.</summary>
    private static bool SearchFile(string file, Regex pattern, List<object> hits, int max, CancellationToken token)
    {
        string text;
        try
        {
            if (new FileInfo(file).Length > 2_000_000) return false;
            var bytes = File.ReadAllBytes(file);
            // A NUL byte near the start marks a binary file.
            if (Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, 8000)) >= 0) return false;
            text = Encoding.UTF8.GetString(bytes).TrimStart('\ufeff');
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        int line = 1, scanned = 0, lastLine = 0;
        foreach (Match match in pattern.Matches(text))
        {
            token.ThrowIfCancellationRequested();
            for (; scanned < match.Index; scanned++) if (text[scanned] == '\n') line++;
            if (line == lastLine) continue;
            lastLine = line;
            if (hits.Count >= max) return true;
            var preview = SearchText.LinePreview(text, match.Index);
            hits.Add(new { path = file, line, preview = preview.Length > 240 ? preview[..240] + "…" : preview });
        }
        return false;
    }

    /// <summary>
    /// Comma-separated globs: "*" and "?" stay within one path segment, "**" spans segments. A
    /// glob matches the whole relative path or any one segment of it, so "*.ts" and "test" work.
    /// </summary>
    private static List<Regex> Globs(string text)
        => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(glob => new Regex("^" + Regex.Escape(glob.Replace('\\', '/').Trim('/'))
                    .Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToList();

    private static bool GlobMatch(List<Regex> globs, string relative)
        => globs.Any(glob => glob.IsMatch(relative) || relative.Split('/').Any(glob.IsMatch));

    /// <summary>
    /// The local memory index: "index" scans the memory stores of the project roots and knowledge
    /// folders into local-memory-index.json; "status", "graph" and "search" answer from that file.
    /// Null with an error on failure.
    /// </summary>
    public static string? LocalMemoryAction(string action, string payloadJson, out string error)
    {
        error = "";
        try
        {
            using var payload = JsonDocument.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
            var input = payload.RootElement;
            switch (action)
            {
                case "capabilities":
                    return JsonSerializer.Serialize(new { ok = true, local = true, remote = false });
                case "index":
                    var documents = MemoryCatalog.Scan(MemoryCatalog.Roots(ProjectFiles.RootPaths(), MemoryAutoSync.KnowledgeRoots()));
                    WriteSettings(IndexFile, JsonSerializer.Serialize(new
                    {
                        indexed_at = DateTimeOffset.UtcNow.ToString("O"),
                        items = documents.Select(document => new
                        {
                            path = document.Path,
                            project = document.Project,
                            kind = document.Kind,
                            title = document.Title,
                            snippet = document.Summary,
                            updated_at = document.When.ToString("O")
                        })
                    }));
                    return MemoryStatus();
                case "status":
                    return MemoryStatus();
                case "graph":
                    return MemoryGraphJson(input);
                case "search":
                    return MemorySearch(input);
            }
            error = $"Unknown local memory action: {action}";
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            error = e.Message;
            return null;
        }
    }

    private static (IReadOnlyList<MemoryDocument> Documents, string IndexedAt) ReadIndex()
    {
        var index = ReadSettings(IndexFile);
        return (MemoryCatalog.FromLocalIndex(index?.ToJsonString()), Text(index?["indexed_at"]));
    }

    private static string MemoryStatus()
    {
        var (documents, indexedAt) = ReadIndex();
        return JsonSerializer.Serialize(new
        {
            ok = true,
            documents = documents.Count,
            by_kind = MemoryCatalog.Counts(documents).Select(pair => new { kind = pair.Key, n = pair.Value }),
            last_indexed_at = indexedAt.Length > 0 ? indexedAt : null
        });
    }

    /// <summary>Payload {"hours": 720 or null, "project": name or null}.</summary>
    private static string MemoryGraphJson(JsonElement input)
    {
        int? hours = input.TryGetProperty("hours", out var h) && h.ValueKind == JsonValueKind.Number && h.TryGetInt32(out var value) ? value : null;
        var project = Str(input, "project");
        var documents = ReadIndex().Documents
            .Where(document => project.Length == 0 || string.Equals(document.Project, project, StringComparison.OrdinalIgnoreCase));
        var graph = MemoryGraph.FromDocuments(documents, hours);
        return JsonSerializer.Serialize(new
        {
            ok = true,
            graph = new
            {
                nodes = graph.Nodes.Select(node => new
                {
                    id = node.Id,
                    type = node.Type.Length > 0 ? node.Type : "document",
                    kind = node.Kind,
                    project = node.Project,
                    title = node.Title,
                    published_at = node.PublishedAt,
                    source_type = node.SourceType,
                    degree = node.Degree
                }),
                links = graph.Links.Select(link => new
                {
                    source = link.Source,
                    target = link.Target,
                    type = link.Type,
                    reason = link.Reason,
                    weight = link.Weight
                }),
                stats = new { documents = graph.Documents, projects = graph.Projects, links = graph.LinkCount }
            }
        });
    }

    /// <summary>
    /// Payload {"query", "project", "scope"}: scope "project" keeps the named project's documents,
    /// "group" those of the projects listed in "projects", "workspace" all of them; "team" needs
    /// the shared service and fails.
    /// </summary>
    private static string MemorySearch(JsonElement input)
    {
        var scope = Str(input, "scope");
        if (scope == "team")
            return JsonSerializer.Serialize(new { ok = false, message = NoTeamMemory, results = Array.Empty<object>() });
        var project = Str(input, "project");
        var projects = input.TryGetProperty("projects", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "")
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : [];
        var documents = ReadIndex().Documents.Where(document => scope switch
        {
            "workspace" => true,
            "group" => projects.Contains(document.Project),
            _ => project.Length == 0 || string.Equals(document.Project, project, StringComparison.OrdinalIgnoreCase)
        }).ToList();
        var results = MemoryCatalog.Search(documents, Str(input, "query")).Select(document => new
        {
            id = document.Id,
            project = document.Project,
            kind = document.Kind,
            title = document.Title,
            summary = document.Summary,
            createdAt = document.When == DateTimeOffset.MinValue ? "" : document.When.ToUniversalTime().ToString("u")
        });
        return JsonSerializer.Serialize(new { ok = true, message = "", results });
    }

    /// <summary>Team memory is a sign-in service this build does not include: always null.</summary>
    public static string? StrataAction(string action, string payload, out string error)
    {
        error = NoTeamMemory;
        return null;
    }

    public static string? LicenseJson()
        => JsonSerializer.Serialize(new { state = "Community", account_state = "SOLO_COMMUNITY", message = NoLicenseServer });

    /// <summary>Every license action fails; the out text says why.</summary>
    public static bool LicenseAction(string action, string payload, string value, out string result)
    {
        result = NoLicenseServer;
        return false;
    }

    /// <summary>No plugins: an empty surface list, and no detail for any resource.</summary>
    public static string? PluginSurfacesJson(string request)
    {
        try
        {
            using var document = JsonDocument.Parse(request);
            if (document.RootElement.TryGetProperty("resource_id", out _)) return Fail(NoPlugins);
        }
        catch (JsonException e)
        {
            return Fail(e.Message);
        }
        return JsonSerializer.Serialize(new { ok = true, surfaces = Array.Empty<object>(), navigation = Array.Empty<object>() });
    }

    public static bool PluginSurfacesAction(string action, string payload, out string result)
    {
        result = NoPlugins;
        return false;
    }

    /// <summary>The saved augmentation settings: {"augmentations":[{"id":"jev", ...}]}.</summary>
    public static string? AugmentationJson()
        => ReadSettings(AugmentationFile)?["augmentations"] is JsonArray list
            ? new JsonObject { ["augmentations"] = list.DeepClone() }.ToJsonString()
            : JsonSerializer.Serialize(new { augmentations = Array.Empty<object>() });

    /// <summary>
    /// "save" merges credential_ref, model, mode and (when given) enabled into the "jev" entry;
    /// "test" cannot reach a provider, records the failure as the entry's status and fails.
    /// </summary>
    public static bool AugmentationAction(string action, string payload, out string result, out string error)
    {
        result = "";
        error = "";
        try
        {
            var settings = ReadSettings(AugmentationFile) ?? new JsonObject();
            if (settings["augmentations"] is not JsonArray list) settings["augmentations"] = list = new JsonArray();
            var entry = list.OfType<JsonObject>().FirstOrDefault(item => Text(item["id"]) == "jev");
            if (entry is null) list.Add(entry = new JsonObject { ["id"] = "jev" });
            switch (action)
            {
                case "save":
                    var input = JsonNode.Parse(payload) as JsonObject ?? new JsonObject();
                    foreach (var key in new[] { "credential_ref", "model", "mode", "enabled" })
                        if (input[key] is { } value) entry[key] = value.DeepClone();
                    entry["status"] = Text(entry["credential_ref"]).Length > 0 ? "configured" : "not_configured";
                    entry["detail"] = "";
                    WriteSettings(AugmentationFile, settings.ToJsonString());
                    return true;
                case "test":
                    entry["status"] = "error";
                    entry["detail"] = NoProvider;
                    WriteSettings(AugmentationFile, settings.ToJsonString());
                    error = NoProvider;
                    return false;
            }
            error = $"Unknown augmentation action: {action}";
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            error = e.Message;
            return false;
        }
    }

    /// <summary>The keyring stand-in is locked and holds nothing.</summary>
    public static string? SecurityJson()
        => JsonSerializer.Serialize(new { unlocked = false, items = Array.Empty<object>() });

    private static string SettingsPath(string name)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RallanoGPT", name);

    /// <summary>A settings file as a JSON object; null when it is missing, unreadable or not an object.</summary>
    private static JsonObject? ReadSettings(string name)
    {
        try
        {
            var path = SettingsPath(name);
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void WriteSettings(string name, string json)
    {
        var path = SettingsPath(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", json);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static string Fail(string error) => JsonSerializer.Serialize(new { ok = false, error });

    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text ?? "" : "";

    private static string Str(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private static bool Flag(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
}
