/*
 * Tests the memory features against a temporary app-data folder. This covers auto-sync writeback
 * queueing and local indexing, startup probing and graph reads, catalog discovery and scanning,
 * search and merge, fingerprint-based sync planning, and graph parsing, building, roll-up,
 * filtering, layout and session persistence. It also covers index status parsing, link and
 * recovery state, and the project surface model. File-system tests first call Workspace, which
 * writes markdown under app/.rallano and a workspace.json that points at it. They then call the
 * static APIs and inspect the settings files those produce. The AppData collection makes xUnit run
 * this class serially with any other class in that collection.
 */
using System.Text.Json;
using static Rallano.MemoryAutoSync;
using static Rallano.MemoryCatalog;
using static Rallano.MemoryGraph;
using static Rallano.MemoryIndexChrome;
using static Rallano.MemorySyncPlanner;
using static Rallano.StrataStartup;

namespace Rallano.Tests;

[Collection("AppData")]
public class MemoryTests
{
    /// <summary>
    /// Creates the parent directory, writes the text and returns the path, so a call can be used as
    /// a value inside expressions and tuples.
    /// </summary>
    static string W(string path, string text = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Each file gets a heading built from its file name, so h1.md is titled h1 once indexed.
    /// </summary>
    static void Workspace(TempAppData data, params string[] files)
    {
        foreach (var file in files) W($"{data.Root}/app/.rallano/{file}", $"# {Path.GetFileNameWithoutExtension(file)}\n\nNext step.");
        W(data.Settings + "/workspace.json", $$"""{"roots":[{"path":"{{data.Root}}/app"}]}""");
    }

    static ProjectSurfaceModel P(string json) => ProjectSurfaceModel.Parse(json);

    [Fact]
    public async Task AutoSyncQueuesWritebackAndRunsOnlyTheLocalIndex()
    {
        // TempAppData is disposed at the end of the test. Stop runs in a finally block so the sync
        // started here does not carry into later tests.
        using var data = new TempAppData();
        Workspace(data, "handoff/app/h1.md");
        var log = new List<string>();
        Start(log.Add);
        try
        {
            var job = new JobRow { JobId = "j1", ProjectId = "app", Title = "Add cache", State = "succeeded" };
            // Writing back the same job twice leaves one queue entry keyed by job id but logs the
            // queueing twice.
            await WritebackJobAsync(job);
            await WritebackJobAsync(job);
            JobMemoryWriteback.TryCreatePayload(job, out var payload);
            Assert.Equal(new Dictionary<string, string> { ["j1"] = payload }, JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(data.Settings + "/job-memory-writeback.json")));
            Assert.True(await SyncNowAsync());
            // After a successful sync the status shows the sync is not running, with null
            // lastSuccessfulSyncAt and null lastError.
            Assert.Equal("""{"running":false,"lastSuccessfulSyncAt":null,"lastError":null}""", StatusJson());
            var index = data.Settings + "/local-memory-index.json";
            Assert.Contains("\"project\":\"app\",\"kind\":\"handoff\",\"title\":\"h1\"", File.ReadAllText(index));
            // A directory now stands where the index file was, so writing the index fails.
            // SyncNowAsync returns false, the error is stored in the status and the same text is
            // logged with the "local ingest" prefix.
            File.Delete(index);
            Directory.CreateDirectory(index);
            Assert.False(await SyncNowAsync());
            var error = JsonDocument.Parse(StatusJson()).RootElement.GetProperty("lastError").GetString();
            Assert.Equal(new[] { "Rallano Memory Job writeback queued: j1", "Rallano Memory Job writeback queued: j1", "Rallano Memory local ingest: " + error }, log);
            Assert.NotEmpty(error!);
        }
        finally { Stop(); }
    }

    [Fact]
    public async Task StrataStartupIndexesProbesReadsGraphAndFindsItsSettings()
    {
        using var data = new TempAppData();
        Workspace(data, "handoff/app/h1.md", "plans/app/p1.md");
        var log = new List<string>();
        // Calling start twice logs at most one availability line.
        await EnsureStartedAsync(log.Add);
        await EnsureStartedAsync(log.Add);
        Assert.True(log.Count <= 1 && log.All(line => line == "Rallano Memory: native local index available"));
        Assert.True(await RequestSyncNowAsync());
        var probe = await ProbeAsync();
        var chrome = await ReadIndexChromeAsync();
        var index = MemoryIndexChrome.Parse(chrome.StatsJson, chrome.SyncJson, chrome.Reachable);
        Assert.Equal((StrataLinkState.Online, "Local Rallano Memory online", MemoryIndexTone.Online, "blueprints: 0  ·  handoffs: 1  ·  plans: 1  ·  rules: 0"),
            (probe.State, probe.Caption, index.Tone, index.Counts));
        // Two documents link to the single app project, which gives 2 links and the nodes app, h1
        // and p1.
        var g = Parse(await ReadGraphAsync());
        Assert.Equal("2 1 2 app,h1,p1", $"{g.Documents} {g.Projects} {g.LinkCount} {string.Join(",", g.Nodes.Select(n => n.Title).Order(StringComparer.Ordinal))}");
        // Passing null hours reads the graph with no time window, and the same 2 documents come
        // back.
        Assert.Equal(2, Parse(await ReadGraphAsync(hours: null)).Documents);
        string F(string name, string text = "") => W(data.Root + "/" + name, text);
        // Only a boolean true for enabled counts as configured. The string "true" and malformed
        // JSON both fail.
        Assert.Equal(new[] { true, false, false }, new[] { F("a", """{"enabled":true}"""), F("b", """{"enabled":"true"}"""), F("c", "{") }.Select(IsConfigured));
        // path holds a quoted directory followed by the path separator, so FindExecutable has to
        // strip the quotes to find app/strata.exe.
        var (bin, path) = (data.Root + "/bin", $"\"{data.Root}/app\"{Path.PathSeparator}");
        // The tuple is evaluated left to right, so app/strata.exe exists before the lookups run.
        // An empty PATH gives null.
        Assert.Equal((F("app/strata.exe"), (string?)null), (FindExecutable(bin, path), FindExecutable(bin, "")));
        // Once bin/strata/strata.exe exists, it wins over the copy found through PATH.
        Assert.Equal(F("bin/strata/strata.exe"), FindExecutable(bin, path));
    }

    [Fact]
    public void CatalogRootsAndScanCollectStoreFoldersWithProjectsTitlesAndSummaries()
    {
        using var data = new TempAppData();
        foreach (var (file, text) in new[] {
            ("RallanoGPT/.rallano/rules/u.md", ""), ("src/.md/blueprints/bp.md", ""), ("kb/handoff/loose.md", "project: 'web/'"), ("kb/handoff/.h.md", ""), ("kb/handoff/n.txt", ""),
            ("src/app/.rallano/handoff/app/h1.md", "---\nproject: x\n---\n# Handoff\n## Sub\nOne\ntwo\n\nLater"), ("src/app/.rallano/rules/r.md", "project: core"),
            ("kb/plans/app/draft/p1.md", "project: api"), ("kb/plans/done/p2.md", "project: api"), ("kb/plans/p3.md", new string('y', 300)),
            ("kb/plans/a/b/c/deep.md", ""), ("kb/plans/a/b/c/d/deeper.md", "") })
            W($"{data.Root}/{file}", text);
        // The result has no entry for the nonexistent x/gone root. The kb/../kb entry resolves to
        // kb, so only one kb entry remains. Store folders under RallanoGPT and src/.md also appear
        // even though they were not passed in.
        var roots = Roots([data.Root + "/src/app", data.Root + "/x/gone"], [data.Root + "/kb", data.Root + "/kb/../kb"]);
        Assert.Equal(new[] { "RallanoGPT/.rallano", "kb", "src/app/.rallano", "src/.md" }, roots.Select(r => Path.GetRelativePath(data.Root, r)));
        // Results after scanning, with the duplicated kb root giving no duplicate documents. A
        // project folder under the kind folder sets the project and wins over "project:" text and
        // front matter, as with p1 and h1. Without a project folder the text sets it: web from
        // 'web/', core and api. Otherwise the parent folder sets it, as with plans for p3. The
        // done folder marks Archived. A summary longer than the limit is cut to 277 characters
        // plus "...". Hidden, non-markdown and over-deep files such as deeper.md are skipped.
        Assert.Equal(new[]
        {
            "RallanoGPT/.rallano/rules/u.md u rule u  Local", "kb/handoff/loose.md web handoff loose project: 'web/' Local",
            "kb/plans/a/b/c/deep.md a plan deep  Local", "kb/plans/app/draft/p1.md app plan p1 project: api Local", "kb/plans/done/p2.md api plan p2 project: api Archived",
            $"kb/plans/p3.md plans plan p3 {new string('y', 277)}... Local", "src/.md/blueprints/bp.md bp blueprint bp  Local",
            "src/app/.rallano/handoff/app/h1.md app handoff Handoff One two Local", "src/app/.rallano/rules/r.md core rule r project: core Local",
        }, Scan([.. roots, roots[1]]).Select(d => $"{Path.GetRelativePath(data.Root, d.Path)} {d.Project} {d.Kind} {d.Title} {d.Summary} {d.Origin}").Order(StringComparer.Ordinal));
    }

    [Fact]
    public void CatalogSearchNeedsEveryTermAndMergeKeepsLocalFirst()
    {
        MemoryDocument D(string project, string title, int day) => new() { Project = project, Title = title, When = DateTimeOffset.UnixEpoch.AddDays(day), SearchText = project + " " + title };
        var (a, b, c, ops) = (D("app", "Next step api", 1), D("app", "next STEP later, api", 2), D("web", "next api", 3), D("ops", "Runbook", 4));
        // Every term must match, case-insensitively, and a quoted phrase counts as one term. c
        // lacks "step" and is left out. b sorts before a because its date is later.
        Assert.Equal(new[] { b, a }, Search([a, b, c], "\"next step\" API"));
        Assert.Empty(Search([a, b, c], "  "));
        // The local list is kept as given, duplicates included. A second-list document matching
        // app/"next step API" regardless of case is dropped, and ops is appended.
        Assert.Equal(new[] { a, a, ops }, Merge([a, a], [D("APP", "next step API", 5), ops]));
    }

    [Fact]
    public void SyncPlannerPicksChangedLocalDocumentsOfConnectedProjects()
    {
        using var data = new TempAppData();
        // An empty name gives an empty Path with no file written. "w" is placed in project web.
        MemoryDocument D(string name, int day, MemoryOrigin origin = MemoryOrigin.Local) =>
            new() { Path = name == "" ? "" : W(data.Root + "/" + name, name), Project = name == "w" ? "web" : "app", When = DateTimeOffset.UnixEpoch.AddDays(day), Origin = origin };
        var (done, stale, fresh) = (D("a", 1), D("b", 3), D("c", 2));
        Assert.Equal(new[] { done }, InProjects([done, D("w", 1)], new HashSet<string> { "app" }));
        Assert.Empty(InProjects([done], new HashSet<string>()));
        // done has a matching fingerprint and is skipped, while stale's stored fingerprint
        // differs. Archived documents and documents without a path are excluded, and the rest come
        // back oldest first: fresh (day 2), then stale (day 3).
        var synced = new Dictionary<string, string> { [done.Path] = Fingerprint(done), [stale.Path] = "old" };
        MemoryDocument[] all = [done, stale, fresh, D("d", 1, MemoryOrigin.Archived), D("", 1)];
        Assert.Equal(new[] { fresh, stale }, Pending(all, synced));
        // Appending to the file changes its fingerprint, so done (day 1) is pending again and
        // sorts first.
        File.AppendAllText(done.Path, "edit");
        Assert.Equal(new[] { done, fresh, stale }, Pending(all, synced));
    }

    [Fact]
    public void GraphParseSkipsBadRowsDropsDanglingLinksAndTakesStats()
    {
        // Nodes without a string id are skipped. A node with no type becomes a document titled by
        // its id. Links to "D" and "gone" match no id and are dropped, since ids compare
        // case-sensitively. The 2.5 degree reads as 0.
        var g = Parse("""
{"nodes":[{"id":"p","type":"project"},{"id":"d","pinned":true,"degree":2.5},{"title":"no id"},{"id":7}],
 "links":[{"source":"p","target":"d","weight":0.5},{"source":"p","target":"D"},{"source":"d","target":"gone"}],"stats":{"documents":40,"links":1.5}}
""");
        Assert.Equal("p,d document d True 0 0.5", $"{string.Join(",", g.Nodes.Select(n => n.Id))} {g.Nodes[1].Type} {g.Nodes[1].Title} {g.Nodes[1].Pinned} {g.Nodes[1].Degree} {Assert.Single(g.Links).Weight}");
        // documents is taken from stats, but the fractional links stat is ignored, so LinkCount is
        // the 1 link kept. Malformed JSON gives an empty graph.
        Assert.Equal((40, 1, 1, 0), (g.Documents, g.Projects, g.LinkCount, Parse("{nodes").Nodes.Count));
        // Non-object nodes and null links are skipped. Null or string degrees and weights read as
        // 0. With a null stat, Documents falls back to the 2 document nodes.
        var loose = Parse("""{"nodes":[3,{"id":"p","degree":null},{"id":"d","degree":"2"}],"links":[null,{"source":"p","target":"d","weight":"x"}],"stats":{"documents":null}}""");
        Assert.Equal((0, 0.0, 2), (loose.Nodes[1].Degree, Assert.Single(loose.Links).Weight, loose.Documents));
        Assert.Equal((0, 0), (Parse("[1]").Nodes.Count, Parse("null").Nodes.Count));
    }

    [Fact]
    public void GraphFromDocumentsGroupsRecentUniqueDocumentsUnderProjects()
    {
        var now = DateTimeOffset.UtcNow;
        // app and App form one project, and a/A collapse into one document. /b has no id, so its
        // path serves as id and title. The project "web" document is 50 hours old, and the
        // blank-project document is also excluded.
        MemoryDocument[] docs = [new() { Id = "a", Project = "app", Kind = "plan", When = now }, new() { Id = "A", Project = "App", When = now },
            new() { Path = "/b", Project = "app", Origin = MemoryOrigin.Archived }, new() { Id = "old", Project = "web", When = now.AddHours(-50) }, new() { Id = "x", Project = " " }];
        var g = FromDocuments(docs, 24);
        Assert.Equal(new[] { "project:app project app 2 ", "a plan a 1 local", "/b  /b 1 archived" }, g.Nodes.Select(n => $"{n.Id} {n.Type}{n.Kind} {n.Title} {n.Degree} {n.SourceType}"));
        // The 24-hour window keeps a and /b, each linked to project:app, which therefore has
        // degree 2. Without a window, the 50-hour-old document is counted too, giving 3 documents.
        Assert.Equal((2, 1, 2, 3), (g.Documents, g.Projects, g.LinkCount, FromDocuments(docs).Documents));
    }

    [Fact]
    public void GraphProjectViewRollsUpCollapsedProjectsAndFilterHidesKinds()
    {
        var g = Parse("""
{"nodes":[{"id":"P","type":"project","project":"app"},{"id":"a1","project":"app","kind":"plan"},{"id":"a2","project":"app","kind":"Rule"},{"id":"w1","project":"web","kind":"plan"}],
 "links":[{"source":"P","target":"a1"},{"source":"a1","target":"w1","weight":0.1},{"source":"w1","target":"a2","weight":2},{"source":"a1","target":"a2"}]}
""");
        // With nothing expanded, app's documents fold into its existing node P, and web gets a
        // made-up project:web node. The cross-project links a1–w1 and w1–a2 merge into one
        // relationship whose reason counts the 2 links. The two links inside app disappear.
        var view = ProjectView(g, new HashSet<string>());
        var link = Assert.Single(view.Links);
        Assert.Equal("P,project:web P>project:web relationship 2.25 2 relationships", $"{string.Join(",", view.Nodes.Select(n => n.Id))} {link.Source}>{link.Target} {link.Type} {link.Weight} {link.Reason}");
        // The expanded set compares case-insensitively here, so "APP" expands app and its 4 links
        // are kept.
        Assert.Equal(4, ProjectView(g, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "APP" }).LinkCount);
        // Hiding "PLAN" removes a1 and w1 regardless of case and drops every link touching them,
        // which leaves P and a2 with no links.
        var filtered = FilterKinds(g, new HashSet<string> { "PLAN" });
        Assert.Equal(("P,a2", 1, 1, 0), (string.Join(",", filtered.Nodes.Select(n => n.Id)), filtered.Documents, filtered.Projects, filtered.LinkCount));
    }

    [Fact]
    public void GraphLayoutIsDeterministicInsideCanvasAndKeepsFixedNodes()
    {
        // Twelve documents in two projects give 14 points: 12 documents plus 2 project nodes.
        var g = FromDocuments(Enumerable.Range(0, 12).Select(i => new MemoryDocument { Id = $"d{i}", Project = i % 3 == 0 ? "web" : "app" }));
        var first = Layout(g, 800, 600);
        Assert.Equal(first, Layout(g, 800, 600));
        Assert.All(first.Values, p => Assert.True(p.X is >= 0 and <= 800 && p.Y is >= 0 and <= 600));
        // A pre-set d0 position is kept as given, and d2, which is outside the set passed last,
        // keeps its earlier position.
        var partial = Layout(g, 800, 600, new Dictionary<string, MemoryGraphPoint>(first) { ["d0"] = new(5, 5) }, new HashSet<string> { "d1" });
        Assert.Equal((14, new MemoryGraphPoint(5, 5), first["d2"]), (first.Count, partial["d0"], partial["d2"]));
    }

    [Fact]
    public void GraphSessionRoundTripsAndDropsToggleKeysAndBadValues()
    {
        // Expanded projects are written in ordinal order, and position keys beginning with
        // "toggle:" are not written.
        var json = new MemoryGraphSession { Expanded = new HashSet<string> { "web", "App" }, Hours = 24, Positions = new Dictionary<string, MemoryGraphPoint> { ["a"] = new(1.5, -2), ["toggle:a"] = new(3, 4) } }.ToJson();
        Assert.Equal("""{"hours":24,"expanded":["App","web"],"hiddenKinds":[],"positions":{"a":{"x":1.5,"y":-2}}}""", json);
        var back = MemoryGraphSession.Parse(json);
        // The parsed expanded set matches regardless of case.
        Assert.Equal((24, true, new MemoryGraphPoint(1.5, -2)), (back.Hours, back.Expanded.SetEquals(["APP", "WEB"]), back.Positions.Single().Value));
        // hours 0 becomes null. Blank and non-string expanded entries are dropped, and "x" and "X"
        // collapse into one. Positions without a numeric x and y are dropped. Malformed JSON gives
        // an empty session.
        var bad = MemoryGraphSession.Parse("""{"hours":0,"expanded":["",3,"x","X"],"positions":{"p":{"x":1},"q":{"x":1,"y":2},"r":{"x":"1","y":null}}}""");
        Assert.Equal((null, 1, "q", 0), (bad.Hours, bad.Expanded.Count, bad.Positions.Keys.Single(), MemoryGraphSession.Parse("{").Expanded.Count));
    }

    [Fact]
    public void IndexChromeParseSumsCountsAndReadsSyncState()
    {
        // Rows with a blank kind or a null n are ignored, and kinds merge regardless of case, so
        // plans are 3 + 2 = 5. The last local index comes from the workspace entry, not from the
        // top-level value.
        var stats = """{"by_kind":[{"kind":"plan","n":3},{"kind":"","n":9},{"kind":"rule","n":null}],"last_indexed_at":"2024-01-01","workspaces":[{"result":{"by_kind":[{"kind":"Plan","n":2}],"last_indexed_at":"2024-03-01"}}]}""";
        var s = MemoryIndexChrome.Parse(stats, """{"last_success_at":"x","last_error":"HTTP 401 Unauthorized"}""", true);
        Assert.Equal(("blueprints: 0  ·  handoffs: 0  ·  plans: 5  ·  rules: 0", MemoryIndexTone.Error, "Remote sync needs sign-in", false, SyncedLabel("2024-03-01")),
            (s.Counts, s.Tone, s.Detail, s.LocalOnly, s.LastLocalIndex));
        // A running sync gives the Working tone with sync disabled. With no stats text, the
        // supplied counts of 2 rules are shown.
        var running = MemoryIndexChrome.Parse("", """{"running":true,"last_error":"boom","last_result":{"index":{}}}""", true, new Dictionary<string, int> { ["rule"] = 2 });
        Assert.Equal((MemoryIndexTone.Working, false, true, true), (running.Tone, running.CanSync, running.LocalOnly, running.Counts.EndsWith("rules: 2")));
        // Malformed stats give Offline even when the index is reachable.
        Assert.Equal(MemoryIndexTone.Offline, MemoryIndexChrome.Parse("{bad", "{}", true).Tone);
    }

    [Fact]
    public void LinkStateAndRecoveryCopyFollowTheSurface()
    {
        // Only the exact "Connected" state on a reachable surface is Online. Lowercase "connected"
        // falls back to Offline.
        Assert.Equal("Offline Online Error Offline", string.Join(" ", new[] { (false, "Connected"), (true, "Connected"), (true, "Error"), (true, "connected") }.Select(x => MemoryLink.Caption(MemoryLink.FromSurface(x.Item1, x.Item2)))));
        // An unresolved project leads to ManageScope, a not_signed_in reason to SignIn, and a
        // vault-unlock state to UnlockKeyring.
        Assert.Equal("ManageScope SignIn UnlockKeyring", string.Join(" ", new[] { """{"project":"a","memoryReason":"project_unresolved"}""", """{"project":"a","memoryReason":"not_signed_in","memoryState":"Error"}""",
            """{"project":"a","memoryReason":"x","memoryState":"Needs vault unlock"}""" }.Select(j => MemoryRecovery.ForSurface(P(j)).Action)));
        // Team mode with the flag set, or a not_signed_in reason, gives Reauthenticate. Everything
        // else gives Retry.
        Assert.Equal("Reauthenticate Retry Reauthenticate Retry", string.Join(" ", new[] { (true, """{"memoryMode":"Team"}"""), (false, """{"memoryMode":"Team"}"""),
            (false, """{"memoryReason":"not_signed_in"}"""), (false, "{}") }.Select(x => MemoryRecovery.ForLocalFallback(P(x.Item2), x.Item1).Action)));
    }

    [Fact]
    public async Task ProjectSurfacePayloadListsTheProjectsIndexedDocuments()
    {
        using var data = new TempAppData();
        Workspace(data, "handoff/app/h1.md", "plans/app/p1.md");
        Assert.True(await RequestSyncNowAsync());
        // The generation argument is echoed in the payload. Indexed documents fill Memory, and the
        // content field stays empty.
        var app = P(await MainWindow.ProjectSurfaceJsonAsync(new EstateRow { ProjectId = data.Root + "/app", DisplayName = "app" }, 3));
        Assert.Equal(("handoff h1 app,plan p1 app", "", 3L, false), (string.Join(",", app.Memory.Select(e => $"{e.Kind} {e.Title} {e.Project}").Order(StringComparer.Ordinal)), app.MemoryContent, app.Generation, app.ShowEmptyMemoryCopy));
        // A project with nothing indexed reports "Empty" content and asks for the empty-memory
        // copy.
        var web = P(await MainWindow.ProjectSurfaceJsonAsync(new EstateRow { ProjectId = data.Root + "/web", DisplayName = "web" }, 4));
        Assert.Equal((0, "Empty", true), (web.Memory.Count, web.MemoryContent, web.ShowEmptyMemoryCopy));
    }

    [Fact]
    public void SurfaceModelParsesLenientlyAndAppliesItsRules()
    {
        // A numeric projectId reads as empty, and a missing active field reads as true. The
        // non-object memory entry [3] still counts as no memory, so the empty copy is shown.
        var m = P("""{"project":"a","projectId":7,"memoryState":"Connected","generation":5,"memory":[3]}""");
        Assert.Equal(("", true, 5L, true), (m.ProjectId, m.Active, m.Generation, m.ShowEmptyMemoryCopy));
        // A string "true" for active reads as false. Content "Stale" or any object entry in memory
        // turns the empty copy off.
        Assert.Equal((false, false, false), (P("""{"project":"a","active":"true"}""").Active, P("""{"project":"a","memoryState":"Connected","memoryContent":"Stale"}""").ShowEmptyMemoryCopy, P("""{"project":"a","memoryState":"Connected","memory":[{}]}""").ShowEmptyMemoryCopy));
        // With current generation 5 and project "a", an older generation or another project is
        // refused, and the same generation for "a" is accepted. From generation 0, a generation-1
        // snapshot for "b" is accepted.
        Assert.Equal("False False True True", string.Join(" ", new[] { (5, 4, "a"), (5, 5, "b"), (5, 5, "a"), (0, 1, "b") }.Select(x => ProjectSurfaceModel.AcceptSnapshot(x.Item1, "a", P($$"""{"projectId":"{{x.Item3}}","generation":{{x.Item2}}}""")))));
        Assert.Equal("Muted Amber Danger", string.Join(" ", new[] { (false, "Connected"), (true, "Provisioning"), (true, "Error") }.Select(x => ProjectSurfaceModel.MemoryHealthFor(x.Item1, x.Item2))));
        // Unset fields print empty after their labels. The unknown scope "Team" falls back to
        // "project".
        Assert.Equal(("Project: p\nName: a\nMemory:\nmode: \nstatus: Connected\ncontent: \nsource: \nreason: \nobservedAt: ", "project"), (P("""{"project":"a","projectId":"p","memoryState":"Connected"}""").DiagnosticText(), MemorySearchScope.OrDefault("Team")));
        // A failed search still returns its results, with ok false and the message "Memory
        // unavailable".
        Assert.Single(ProjectSurfaceModel.ParseSearch("""{"ok":false,"results":[{}]}""", out var ok, out var message));
        Assert.Equal((false, "Memory unavailable"), (ok, message));
        // On success, the partial text becomes the message.
        ProjectSurfaceModel.ParseSearch("""{"ok":true,"partial":"Only local"}""", out ok, out message);
        Assert.Equal((true, "Only local"), (ok, message));
    }

}
