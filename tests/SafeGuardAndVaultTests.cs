/*
 * Checks the keyring menu, vault scope rules, Safe Guard scan parsing and grouping, and scope
 * snapshot parsing by feeding literal tuples and JSON to static helpers and comparing the results
 * as sequences or tuples. The first class touches no shared state apart from one temporary folder.
 * The AWS detection class writes settings files under a `TempAppData` folder, so it joins the
 * "AppData" collection and does not run in parallel with other tests that swap the data folder.
 */
using System.Text.Json;
using static Rallano.KeyringMenu;
using static Rallano.VaultInventory;

namespace Rallano.Tests;

public class SafeGuardAndVaultTests
{
    [Fact]
    public void Keyring_MenuItemsAndAwsSignals()
    {
        // Without the AWS flag the menu has exactly three entries in this order; with it, the AWS
        // entry is the fourth.
        Assert.Equal(["keys", "database", "ssh"], Items(false).Select(i => i.Id));
        Assert.Equal(new KeyringMenuItem("aws", "AWS Connections"), Items(true)[3]);
        Assert.True(AwsConnectionsEnabled(new(false, true, 0, "")) && AwsConnectionsEnabled(new(false, false, 1, "")));
        Assert.False(AwsConnectionsEnabled(new(false, false, 0, "")));
        var dir = Directory.CreateTempSubdirectory("rallano-aws-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "aws.exe"), "");
            // The path list starts with an empty entry, and the folder is quoted and padded with
            // spaces, yet the empty aws.exe inside it is still found.
            Assert.True(AwsConnectionsEnabled(new(false, false, 0, $"{Path.PathSeparator} \"{dir}\" ")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Keyring_CountSavedAwsConnections_AnyOtherShapeIsZero()
    {
        // A top-level array counts its elements (2) and a "connections" array counts its elements
        // (1). A "connections" object, malformed JSON and null all give 0.
        Assert.Equal([2, 1, 0, 0, 0], new[] { "[1,2]", """{"connections":[{}]}""", """{"connections":{}}""", "{bad", null }.Select(CountSavedAwsConnections));
    }

    [Fact]
    public void Keyring_VaultFolderAndViewState()
    {
        // Both calls must return null for the `??` to yield null: "C:\Vault2" is not treated as
        // inside "C:\Vault" despite the shared prefix, and a null path gives no folder.
        Assert.Null(VaultFolder(@"C:\Vault2\x", [@"C:\Vault"]) ?? VaultFolder(null, [".vault"]));
        var state = new KeyringViewState();
        // After these calls, "ssh" remains the connection kind while "keys" becomes the inventory.
        state.Show("ssh"); state.Show("keys");
        Assert.Equal(("keys", "ssh"), (state.Inventory, state.ConnectionKind));
        // "ftp" is not accepted as a kind, so the kind stays "ssh".
        state.Show("connections"); state.SelectKind("ftp");
        Assert.Equal(("connections", "ssh"), (state.Inventory, state.ConnectionKind));
        // "aws" is accepted as a kind, while the unknown name "bogus" sends the inventory back to
        // "keys".
        state.SelectKind("aws"); state.Show("bogus");
        Assert.Equal(("keys", "aws"), (state.Inventory, state.ConnectionKind));
    }

    [Fact]
    public void VaultInventory_ScopeRules()
    {
        // Null, empty and ".git" entries are dropped, and "App" is treated as a duplicate of
        // "app". The first spelling and the input order are kept.
        Assert.Equal(["app", "lib"], OpenRoots(["app", null!, ".git", "App", "lib", ""]));
        string[] open = ["app"];
        // A global row is never an orphan here. A project row with an empty id is an orphan, as is
        // one whose id matches no open root. Scope and id compare without case, so ("project",
        // "APP") is not an orphan.
        Assert.Equal([false, true, false, true], new[] { ("global", "x"), ("Project", ""), ("project", "APP"), ("project", "gone") }.Select(r => IsOrphan(r.Item1, r.Item2, open)));
        // Global scope is visible even with a null id. A project row needs an id among the open
        // roots, and an unknown scope is hidden.
        Assert.Equal([true, true, false, false], new[] { ("GLOBAL", null), ("project", "App"), ("project", null), ("other", "app") }.Select(r => IsVisibleReference(r.Item1, r.Item2, open)));
        // Arguments are tab, scope and id. The "Global" tab matches only global rows, whatever the
        // id, and a project tab matches only project rows whose id equals it without case.
        Assert.Equal([true, false, true, false], new[] { ("Global", "global", "x"), ("global", "project", "global"), ("app", "project", "APP"), ("app", "global", "app") }.Select(r => MatchesTab(r.Item1, r.Item2, r.Item3, open)));
        (string, string?)[] projects = [("app", " "), ("APP", "/r/app")];
        // The ("app", " ") pair is passed over for the "APP" pair, whose id is non-blank. An
        // unknown tab or a null list gives "".
        Assert.Equal(("/r/app", "", ""), (ProjectIdForTab("app", projects), ProjectIdForTab("x", projects), ProjectIdForTab("app", null!)));
    }

    [Fact]
    public void SafeGuard_Parse_ReadsEnvelopeAndFindings()
    {
        // The JSON mixes in a non-object finding (3), a fractional count (2.5), a line given as a
        // string and the same path in two letter cases.
        var scan = SafeGuardScan.Parse("""{"ok":true,"admission":"a","critical":1,"review":2.5,"remaining":2,"info":null,"findings":[3,{"path":"a.env","line":4,"rule_id":"r","status":"OPEN","fingerprint":"f"},{"path":"A.ENV","status":"EXCLUDED","line":"2"},{"path":"b.env","status":"open"}]}""");
        // The bare number is dropped from the findings, leaving three, and the fractional "review"
        // reads as 0.
        Assert.Equal((true, "a", 1, 0, 2, 3), (scan.Ok, scan.Admission, scan.Critical, scan.Review, scan.Remaining, scan.Findings.Count));
        Assert.Equal(("a.env", 4, "r", "f"), (scan.Findings[0].Path, scan.Findings[0].Line, scan.Findings[0].RuleId, scan.Findings[0].Fingerprint));
        Assert.Equal((1, true, true), (scan.OpenFileCount, scan.NeedsReview, scan.HasReport));
        // With "ok" given as the string "true" rather than a boolean, NeedsReview is false even
        // though two findings remain.
        Assert.False(SafeGuardScan.Parse("""{"ok":"true","remaining":2}""").NeedsReview);
        // Blank input, a JSON value that is not an object, and malformed JSON each produce their
        // own error text.
        Assert.Equal(["Safe Guard did not return a scan.", "Safe Guard returned an unexpected scan.", "Safe Guard returned an unreadable scan."],
            new[] { " ", "[1]", "{" }.Select(j => SafeGuardScan.Parse(j).Error));
    }

    [Fact]
    public void SafeGuard_Group_NestsByFileAndRule_RaisesSeverity()
    {
        // The preview is path plus rule, so each grouped pattern shows which finding's preview it
        // kept.
        static SafeGuardFinding F(string path, string rule, string severity, string status = "", string name = "") =>
            new() { Path = path, RuleId = rule, RuleName = name, Severity = severity, Status = status, RedactedPreview = path + rule };
        // The excluded b.env finding and the blank path form no file, and "A.ENV" folds into
        // "a.env", so a single file is left.
        var files = SafeGuardScan.Group([F("a.env", "r1", "REVIEW"), F("b.env", "r1", "INFO", "EXCLUDED"), F("A.ENV", "R1", "CRITICAL", "OPEN"), F(" ", "r1", "INFO"), F("a.env", "", "INFO", "", "Token"), F("a.env", "r2", "CRITICAL", "DISMISSED")]);
        var a = Assert.Single(files);
        Assert.Equal("a.env", a.Path);
        // "r1" and "R1" merge into one pattern with a count of 2. Its severity rises from REVIEW
        // to CRITICAL, and it keeps the first finding's id and preview. An empty rule id falls
        // back to the rule name "Token", and the dismissed r2 is still listed.
        Assert.Equal(["r1|r1|CRITICAL|2|a.envr1", "Token|Token|INFO|1|a.env", "r2|r2|CRITICAL|1|a.envr2"], a.Patterns.Select(p => $"{p.RuleId}|{p.RuleName}|{p.Severity}|{p.Count}|{p.RedactedPreview}"));
        // Only the dismissed pattern needs no decision.
        Assert.Equal([true, true, false], a.Patterns.Select(p => p.NeedsDecision));
        // For the "critical" argument only the two r1 findings come back, in input order. The INFO
        // "Token" finding and the dismissed r2 are left out.
        Assert.Equal(["REVIEW", "CRITICAL"], SafeGuardScan.OpenOf(files, "critical").Select(f => f.Severity));
        // A null root is written as "", and the empty and null trailing arguments add no keys.
        Assert.Equal("""{"root":"","fingerprint":"fp"}""", SafeGuardScan.FolderRequest(null!, "fp", "", null));
    }

    [Fact]
    public void ScopeSnapshot_Parse_ReadsFoldersAndPathRows()
    {
        // The recents list has a bare number, a numeric path, an empty path and an object without
        // a path; all are skipped, leaving "/a". The favorites object is not an array and yields
        // nothing, and the null knowledge folder reads as "".
        var s = ScopeSnapshot.Parse("""{"default_project_folder":"/p","default_knowledge_folder":null,"project_recents":[1,{"path":"/a"},{"path":5},{"path":""},{}],"project_favorites":{"path":"/b"},"knowledge":[{"path":"/k"}]}""");
        Assert.Equal(("/p", "", "/a", 1, 0, "/k"), (s.DefaultProjectFolder, s.DefaultKnowledgeFolder, s.ProjectRecents[0].Path, s.ProjectRecents.Count, s.ProjectFavorites.Count, Assert.Single(s.Knowledge).Path));
        // Blank input still yields a snapshot with empty folders, and "{}" yields empty lists.
        Assert.Equal(("", 0), (ScopeSnapshot.Parse(" ").DefaultProjectFolder, ScopeSnapshot.Parse("{}").Knowledge.Count));
    }
}

[Collection("AppData")]
public class AwsDetectionTests
{
    [Fact]
    public void DetectAws_ReadsSavedConnectionsAndOverrideFromSettings()
    {
        // One saved connection in the settings file is enough for detection.
        using (var data = new TempAppData())
        {
            File.WriteAllText(Path.Combine(data.Settings, "aws_connections.json"), """{"connections":[{"name":"a"}]}""");
            Assert.True(DetectAws());
        }
        // A fresh folder is used so the connections file from the first case is gone.
        using (var data = new TempAppData())
        {
            var cli = Path.Combine(data.Settings, "aws");
            File.WriteAllText(cli, "");
            // The tooling file points "cliExecutable" at an existing empty file, and that alone
            // makes detection succeed.
            File.WriteAllText(Path.Combine(data.Settings, "aws_tooling.json"), JsonSerializer.Serialize(new { cliExecutable = cli }));
            Assert.True(DetectAws());
        }
    }
}
