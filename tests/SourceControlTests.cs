/*
 * Checks source-control label text and status ranking as pure functions, then runs an end-to-end
 * pass through `NativeCore` against a real git repository made under a temporary data folder. The
 * order matters: workspace.json must list the repository before `GitReposJson` reads it,
 * `GitSelectRepo` must run before status and action calls, and the selection is cleared before the
 * temporary folder is deleted. The test needs a git executable on the PATH.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Rallano.Tests;

[Collection("AppData")]
public class SourceControlTests
{
    [Fact]
    public void LabelsShowCountsOnlyWhenPositive()
    {
        // A count of zero or below shows the bare verb; a positive count is appended.
        Assert.Equal(("Pull", "Pull 3", "Push", "Push 2"), (SourceControlLabels.Pull(0), SourceControlLabels.Pull(3), SourceControlLabels.Push(-1), SourceControlLabels.Push(2)));
        Assert.Equal("Changes (4)", SourceControlLabels.Section("Changes", 4));
        // A repository with no pending work shows a check mark after the padded name.
        Assert.Equal("app      ✓", SourceControlLabels.Repository("app", 0, 0, 0));
        // The arguments are local, ahead and behind, but the text lists local, then ↓ (behind 3),
        // then ↑ (ahead 1).
        Assert.Equal("app      2 local · ↓3 · ↑1", SourceControlLabels.Repository("app", 2, 1, 3));
        // Zero parts are left out, so only "↑4" appears.
        Assert.Equal("app      ↑4", SourceControlLabels.Repository("app", 0, 4, 0));
        // A blank path falls back to "file", and the flag picks "Staged" rather than "Working
        // Tree" as the compared side.
        Assert.Equal("file — Changes\nHEAD ↔ Staged\n\n", SourceControlLabels.DiffHeader(" ", true));
        // Only the file name appears in the header, not the "src" folder.
        Assert.Equal("a.cs — Changes\nHEAD ↔ Working Tree\n\n", SourceControlLabels.DiffHeader(Path.Combine("src", "a.cs"), false));
    }

    [Fact]
    public void PathStateTakesTheMostSevereStatus()
    {
        // "deleted conflict" holds two words, and the conflict rank 6 beats deleted at 5.
        Assert.Equal(new GitPathState("!", 6), GitPathState.From("deleted conflict"));
        Assert.Equal(new GitPathState("D", 5), GitPathState.From("Deleted"));
        Assert.Equal(new GitPathState("R", 4), GitPathState.From("renamed"));
        // Untracked maps to "A" at rank 3, and null falls to the "M" default at rank 2.
        Assert.Equal(new GitPathState("A", 3), GitPathState.From("untracked"));
        Assert.Equal(new GitPathState("M", 2), GitPathState.From(null!));
    }

    [Fact]
    public void ModifiedFileIsListedThenStagedThroughTheNativeCalls()
    {
        using var data = new TempAppData();
        var repo = Directory.CreateDirectory(Path.Combine(data.Root, "repo")).FullName;
        void Git(params string[] args)
        {
            // The inline identity settings, with signing turned off, let the commit succeed
            // without any user-level git config. A non-zero exit fails the test at once.
            var p = Process.Start(new ProcessStartInfo("git", ["-C", repo, "-c", "user.name=t", "-c", "user.email=t@t", "-c", "commit.gpgsign=false", .. args]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
        Git("init", "-q");
        File.WriteAllText(Path.Combine(repo, "f.txt"), "a\n");
        Git("add", "f.txt");
        Git("commit", "-q", "-m", "init");
        // The repository is registered as the only workspace root, which is where the native layer
        // discovers it.
        File.WriteAllText(Path.Combine(data.Settings, "workspace.json"), JsonSerializer.Serialize(new { roots = new[] { new { path = repo } } }));
        using (var repos = JsonDocument.Parse(NativeCore.GitReposJson()))
            Assert.Equal([repo], repos.RootElement.GetProperty("repos").EnumerateArray().Select(r => r.GetProperty("path").GetString()));
        NativeCore.GitSelectRepo(repo);
        File.WriteAllText(Path.Combine(repo, "f.txt"), "b\n");
        string Rows(string key)
        {
            using var doc = JsonDocument.Parse(NativeCore.GitStatusJson());
            return string.Join(",", doc.RootElement.GetProperty(key).EnumerateArray().Select(e => e.GetProperty("status").GetString() + "  " + e.GetProperty("path").GetString()));
        }
        // A committed file edited on disk shows as "modified" under changes and not yet under
        // staged.
        Assert.Equal(("modified  f.txt", ""), (Rows("changes"), Rows("staged")));
        // Staging through the native action moves the row from changes to staged.
        Assert.Contains("\"ok\":true", NativeCore.GitActionJson("add", "f.txt"));
        Assert.Equal(("", "modified  f.txt"), (Rows("changes"), Rows("staged")));
        // The empty path resets the native selection.
        NativeCore.GitSelectRepo("");
    }
}
