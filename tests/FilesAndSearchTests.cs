/*
 * Checks the file pane's helpers using only path strings. These cover ordering workspace roots and
 * marking the roots touched while a job runs. They also cover summarising git status into labels
 * and change rows, normalising folders for tree refresh and watchers, fuzzy file finding, and
 * search patterns. Two tests write workspace.json into a temporary app-data folder, one to walk
 * real files and one to run the native project search over them. The class is in the AppData
 * collection because those tests depend on that shared folder, and ProjectFiles keeps its listing
 * between calls.
 */
using System.Text.Json;

namespace Rallano.Tests;

[Collection("AppData")]
public class FilesAndSearchTests
{
    /// <summary>
    /// Never created; the tests using it only compare strings.
    /// </summary>
    static readonly string W = Path.Combine(Path.GetTempPath(), "ws");

    [Fact]
    public void TryAcceptOrderAcceptsOnlyAPermutationAndMakePrimaryMovesOneRootFirst()
    {
        string[] cur = ["/w/a", "/w/b"];
        // Roots are matched ignoring case, and blanks and later duplicates are dropped. The
        // proposed spelling is kept, so the result is ["/W/B", "/w/a"].
        Assert.True(FilesRootState.TryAcceptOrder(cur, ["/W/B", " ", "/w/a", "/w/b"], out var accepted));
        Assert.Equal(["/W/B", "/w/a"], accepted);
        // Every current root must appear exactly once, so an unknown root or a missing one rejects
        // the whole order.
        Assert.False(FilesRootState.TryAcceptOrder(cur, ["/w/a", "/w/c"], out _));
        Assert.False(FilesRootState.TryAcceptOrder(cur, ["/w/a", "/w/a"], out _));
        // The matching root, found ignoring case, moves to the front in the list's own spelling,
        // and the others keep their order.
        Assert.Equal(["c", "a", "b"], FilesRootState.MakePrimary(["a", "b", "c"], "C"));
        List<string> roots = ["a", "b"];
        // An unknown root still gives a new list with the same order.
        var same = FilesRootState.MakePrimary(roots, "x");
        Assert.Equal(roots, same);
        Assert.NotSame(roots, same);
    }

    [Fact]
    public void ChangingRootsMarksRootsOnlyWhileBusy()
    {
        string app = Path.Combine(W, "app"), api = Path.Combine(app, "api"), app2 = Path.Combine(W, "app2");
        string[] roots = [app, api, app2];
        // Nothing is marked unless busy.
        Assert.Empty(FilesRootState.ChangingRoots(roots, [Path.Combine(api, "f.cs")], busy: false));
        Assert.Empty(FilesRootState.ChangingRoots([], ["x"], busy: true));
        // A null change list gives an empty result rather than an exception.
        Assert.Empty(FilesRootState.ChangingRoots(roots, null!, busy: true));
        // A change under api marks both api and its parent app, since both contain it. The blank
        // entry is ignored, and the result is sorted before comparing.
        Assert.Equal([app, api], FilesRootState.ChangingRoots(roots, [Path.Combine(api, "f.cs"), " "], true).Order());
        // app2 is not treated as inside app despite the shared prefix.
        Assert.Equal([app2], FilesRootState.ChangingRoots(roots, [Path.Combine(app2, "f.cs")], true));
        // A relative path is matched by its first segment against root folder names, ignoring
        // case.
        Assert.Equal([api], FilesRootState.ChangingRoots(roots, [Path.Combine("API", "src", "a.cs")], true));
        // A relative path whose first segment names no root falls back to the first root.
        Assert.Equal([app], FilesRootState.ChangingRoots(roots, [Path.Combine("zzz", "a.cs")], true));
        string[] twins = [app, Path.Combine(W, "x", "api"), Path.Combine(W, "y", "api")];
        // A first segment naming two roots is ambiguous, so it too falls back to the first root.
        Assert.Equal([app], FilesRootState.ChangingRoots(twins, [Path.Combine("api", "a.cs")], true));
    }

    [Fact]
    public void GitSummaryKeepsTheStrongestStatePerPathAndDecoratesDirectories()
    {
        var s = FilesGitSummary.Parse("""
            {"repo":"/repo","additions":5,"deletions":1.5,
             "changes":[{"path":"src/a/x.cs","status":"deleted"},{"path":"docs/r.md"},{"status":"added"}],
             "staged":[{"path":"src/a/x.cs","status":"added"}],
             "conflicts":[{"path":"src/ab/y.cs","status":"conflict"}]}
            """);
        // The fractional deletions count becomes 0. Three distinct paths are counted across
        // changes, staged and conflicts, and the entry with no path is skipped.
        Assert.Equal((5, 0, 3), (s.Additions, s.Deletions, s.ChangedFiles));
        // Repo prefixes match case-insensitively. Deleted beats added for the same file.
        Assert.Equal("D", s.DecorationFor("/REPO/src/a/x.cs", false)!.Label);
        // A change with no status is labelled M.
        Assert.Equal("M", s.DecorationFor("/repo/docs/r.md", false)!.Label);
        // A folder takes the strongest label beneath it. src/ab is not inside src/a, so src/a
        // shows D while src/ shows the conflict "!".
        Assert.Equal("D", s.DecorationFor("/repo/src/a", true)!.Label);
        Assert.Equal("!", s.DecorationFor("/repo/src/", true)!.Label);
        // A folder with nothing changed beneath it gets no decoration.
        Assert.Null(s.DecorationFor("/repo/lib", true));
        Assert.Equal(2, s.CountUnder("/repo/src"));
        // "ok": false discards the listed changes.
        Assert.Equal(0, FilesGitSummary.Parse("""{"ok":false,"repo":"/r","changes":[{"path":"a"}]}""").ChangedFiles);
        Assert.Equal("", FilesGitSummary.Parse(" ").Repository);
    }

    [Fact]
    public void GitChangeRowsAreRelativeToTheRepositoryAndPrefixedWhenSeveral()
    {
        var one = FilesGitSummary.Parse("""{"repo":"/w/one/","changes":[{"path":"b.cs"},{"path":"/w/one","status":"deleted"},{"path":"/else/z.cs","status":"added"}]}""");
        var rows = one.ChangeRows();
        // Paths are relative to the repo, with its trailing slash tolerated. The repo itself shows
        // as ".", and a path outside the repo stays absolute. Here the rows come back ordered A,
        // D, M.
        Assert.Equal(["/else/z.cs", ".", "b.cs"], rows.Select(r => r.RelativePath));
        Assert.Equal(["A", "D", "M"], rows.Select(r => r.StatusLabel));
        // FullPath is rebuilt with the platform separator.
        Assert.Equal(Path.Combine("/w", "one", "b.cs").Replace('/', Path.DirectorySeparatorChar), rows[2].FullPath);
        // Status label, two spaces, then the relative path.
        Assert.Equal("M  b.cs", FilesGitSummary.RowLabel(rows[2]));
        var two = FilesGitSummary.Parse("""{"repo":"/w/two","changes":[{"path":"c.cs"}]}""");
        var b = FilesGitSummary.Parse("""{"changes":[{"path":"/n/d.cs"}]}""");
        // A summary with no repo is left out, and a single remaining repo gives unprefixed paths.
        Assert.Equal(["c.cs"], FilesGitSummary.ListedChanges([two, b]).Select(r => r.RelativePath));
        var x = FilesGitSummary.Parse("""{"repo":"/w/x/","changes":[{"path":"d.cs"}]}""");
        // With several repos each path is prefixed by its repo folder name, and a trailing slash
        // does not produce an empty name.
        Assert.Equal(["two/c.cs", "x/d.cs"], FilesGitSummary.ListedChanges([two, x, b]).Select(r => r.RelativePath));
    }

    [Fact]
    public void TreeRefreshUsesParentFoldersAndNonOverlappingWatchRoots()
    {
        var sep = Path.DirectorySeparatorChar;
        // Trims whitespace, resolves "..", and drops the trailing separator.
        Assert.Equal(W, TreeDirectoryRefresh.Normalize(" " + Path.Combine(W, "x", "..") + sep + " "));
        // Relative paths stay relative.
        Assert.Equal(Path.Combine("rel", "dir"), TreeDirectoryRefresh.Normalize(Path.Combine("rel", "dir") + sep));
        // A NUL character makes the path unusable, so it normalises to "".
        Assert.Equal("", TreeDirectoryRefresh.Normalize(W + "\0x"));
        // The parent folder is listed. A bare file name or an empty path gives null.
        Assert.Equal(W, TreeDirectoryRefresh.ListingDirectory(Path.Combine(W, "a.txt")));
        Assert.Null(TreeDirectoryRefresh.ListingDirectory("a.txt"));
        Assert.Null(TreeDirectoryRefresh.ListingDirectory(""));
        // Parents that differ only in case collapse into one, keeping the first spelling.
        Assert.Equal([Path.Combine(W, "x")], TreeDirectoryRefresh.ListingDirectories(Path.Combine(W, "x", "a"), Path.Combine(W, "X", "a")));
        Assert.Equal([Path.Combine(W, "n"), Path.Combine(W, "o")], TreeDirectoryRefresh.ListingDirectories(Path.Combine(W, "n", "a"), Path.Combine(W, "o", "a")));
        // A null second path is ignored.
        Assert.Equal([W], TreeDirectoryRefresh.ListingDirectories(Path.Combine(W, "a"), null));
        string foo = Path.Combine(W, "Foo"), bar = Path.Combine(W, "FooBar");
        // Descendants and duplicates of an earlier root are dropped, ignoring case and trailing
        // separators, and so is the blank entry. FooBar stays because containment is tested per
        // segment.
        Assert.Equal([foo, bar], TreeDirectoryRefresh.WatchRoots([foo, Path.Combine(W, "FOO", "sub"), bar, Path.Combine(W, "foo") + sep, ""]));
    }

    [Fact]
    public void ProjectFilesWalksTheWorkspaceRootsAndSkipsToolFolders()
    {
        using var data = new TempAppData();
        var a = Directory.CreateDirectory(Path.Combine(data.Root, "Alpha")).FullName;
        Directory.CreateDirectory(Path.Combine(a, "src", "Node_Modules"));
        Directory.CreateDirectory(Path.Combine(a, ".git"));
        foreach (var f in new[] { "A.md", "src/b.cs", "src/Node_Modules/x.js", ".git/HEAD" })
            File.WriteAllText(Path.Combine(a, f), "");
        // Lists the same root twice and one folder that does not exist.
        File.WriteAllText(Path.Combine(data.Settings, "workspace.json"), JsonSerializer.Serialize(new { roots = new[] { new { path = a }, new { path = a + "-gone" }, new { path = a } } }));
        // Only existing roots are kept, each once.
        Assert.Equal([a], ProjectFiles.RootPaths());
        var files = ProjectFiles.Enumerate(forceRefresh: true);
        // Node_Modules, matched in any case, and .git are skipped. Relative paths use forward
        // slashes.
        Assert.Equal(["A.md", "src/b.cs"], files.Select(f => f.Relative));
        // Each entry holds the full path, the slash-separated relative path and the root folder
        // name.
        Assert.Equal(new ProjectFiles.ProjectFile(Path.Combine(a, "src", "b.cs"), "src/b.cs", "Alpha"), files[1]);
        File.WriteAllText(Path.Combine(a, "c.txt"), "");
        // Without forceRefresh the cached listing is returned, so c.txt appears only after a
        // forced refresh.
        Assert.Equal(2, ProjectFiles.Enumerate().Count);
        Assert.Equal(3, ProjectFiles.Enumerate(forceRefresh: true).Count);
        // With no list given, Fuzzy searches the enumerated files.
        Assert.Equal("src/b.cs", ProjectFiles.Fuzzy("b.cs").Single().Relative);
    }

    [Fact]
    public void FuzzyRanksOpenThenRecentThenByScore()
    {
        var files = new[] { "other.txt", "tools/my_app_in.txt", "main/readme.md", "lib/domains.cs", "lib/domain", "src/MainWindow.cs", "src/Main.cs", "x/main" }
            .Select(r => new ProjectFiles.ProjectFile("/r/" + r, r, "r")).ToList();
        string Rel(IEnumerable<ProjectFiles.ProjectFile> l) => string.Join(",", l.Select(f => f.Relative));
        // The query is trimmed. The expected order runs: exact name, name stem, name prefix,
        // substring in the name, the longer domains.cs, a folder match, then scattered letters.
        // other.txt lacks the letters in order and is left out.
        Assert.Equal("x/main,src/Main.cs,src/MainWindow.cs,lib/domain,lib/domains.cs,main/readme.md,tools/my_app_in.txt", Rel(ProjectFiles.Fuzzy(" main ", files)));
        // The file in the last list comes first, then the one in the middle list, then the best
        // score, cut at three.
        Assert.Equal("lib/domains.cs,tools/my_app_in.txt,x/main", Rel(ProjectFiles.Fuzzy("main", files, ["/r/tools/my_app_in.txt"], ["/r/lib/domains.cs"], limit: 3)));
        // Backslashes in the query act as slashes and case is ignored.
        Assert.Equal("src/Main.cs", Rel(ProjectFiles.Fuzzy("src\\main.cs", files, limit: 1)));
        // "/gone" is ignored, and a file in both lists appears once.
        Assert.Equal("src/Main.cs,x/main", Rel(ProjectFiles.Fuzzy("m", files, ["/r/x/main", "/gone", "/r/src/Main.cs"], ["/r/src/Main.cs"], limit: 2)));
        // An empty query lists the files from the extra lists first, then the rest in their
        // original order.
        Assert.Equal("src/Main.cs,x/main,other.txt", Rel(ProjectFiles.Fuzzy("", files, ["/r/x/main"], ["/r/src/Main.cs"], limit: 3)));
    }

    [Fact]
    public void SearchPatternHonoursCaseWholeWordAndRegex()
    {
        // Returns the start index of each match.
        int[] At(string q, SearchOptions o, string text) => SearchText.Pattern(q, o).Matches(text).Select(m => m.Index).ToArray();
        // Literal mode escapes the dot and ignores case, so "axb" is not a hit.
        Assert.Equal([0, 8], At("a.b", new(false, false, false), "A.B axb\na.b"));
        Assert.Equal([8], At("a.b", new(true, false, false), "A.B axb\na.b"));
        // ^ anchors at every line start, so the second line also matches.
        Assert.Equal([0, 8], At("^a.b", new(false, false, true), "A.B axb\naxb"));
        // Whole word applies to the alternation as a whole: "catdog" and "dog_" fail, and only the
        // last dog at index 12 matches.
        Assert.Equal([12], At("cat|dog", new(false, true, true), "catdog dog_ dog"));
        // A hit right after a word character is rejected even though the query starts with "(".
        Assert.Equal([5], At("(a)", new(false, true, false), "x(a) (a)."));
        // Every pattern gets a two-second regex timeout.
        Assert.Equal(TimeSpan.FromSeconds(2), SearchText.Pattern("x", default).MatchTimeout);
        var p = SearchText.Pattern(@"(\w+)@x", new(false, true, true));
        // In regex mode $1 expands to the captured name. "a@xb" is not replaced because whole word
        // fails.
        Assert.Equal("me you a@xb", SearchText.Replace(p, "me@x you@x a@xb", "$1", true));
        // Without regex mode, "$1" is inserted literally.
        Assert.Equal("$1 $1 a@xb", SearchText.Replace(p, "me@x you@x a@xb", "$1", false));
        var text = "a\n\tfoo\tbar \nz";
        // Line numbers start at 1, and an offset past the end gives the last line.
        Assert.Equal((1, 2, 3), (SearchText.LineNumber(text, 0), SearchText.LineNumber(text, 3), SearchText.LineNumber(text, 99)));
        // Previews are trimmed, and the inner tab becomes two spaces.
        Assert.Equal(("a", "foo  bar", "z"), (SearchText.LinePreview(text, 0), SearchText.LinePreview(text, 4), SearchText.LinePreview(text, text.Length - 1)));
    }

    [Fact]
    public void ProjectSearchAsThePaneRunsIt()
    {
        using var data = new TempAppData();
        var root = Directory.CreateDirectory(Path.Combine(data.Root, "p")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "node_modules"));
        File.WriteAllText(Path.Combine(root, "a.cs"), "foo\nfoobar\n x foo\nfoo()");
        File.WriteAllText(Path.Combine(root, "b.txt"), "foo");
        File.WriteAllText(Path.Combine(root, "node_modules", "c.cs"), "foo");
        File.WriteAllText(Path.Combine(data.Settings, "workspace.json"), JsonSerializer.Serialize(new { roots = new[] { new { path = root } } }));
        // max_results of 2 stops the search after two hits.
        string command = JsonSerializer.Serialize(new { query = "foo", is_regex = false, match_case = false, whole_word = true, include = "*.cs", exclude = "", roots = ProjectFiles.RootPaths(), max_results = 2 });
        using var doc = JsonDocument.Parse(NativeCore.ProjectSearchJson(command));
        var hits = doc.RootElement.GetProperty("hits").EnumerateArray()
            .Select(h => (h.GetProperty("path").GetString(), h.GetProperty("line").GetInt32(), h.GetProperty("preview").GetString())).ToList();
        // Whole word rejects foobar, node_modules is skipped, and b.txt fails the include filter.
        // Previews are trimmed, so " x foo" becomes "x foo", and line numbers start at 1.
        Assert.Equal([(Path.Combine(root, "a.cs"), 1, "foo"), (Path.Combine(root, "a.cs"), 3, "x foo")], hits);
        // truncated is true because the foo() line would have been a third hit.
        Assert.Equal(JsonValueKind.True, doc.RootElement.GetProperty("truncated").ValueKind);
    }
}
