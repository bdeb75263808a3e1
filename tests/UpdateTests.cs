/*
 * Checks release manifest parsing and version helpers, then drives `UpdateCheck` against a local
 * HTTP listener and runs the RallanoUpdater executable as a child process. `Serve` writes a
 * manifest file plus an updates.json that points to it, and every check or download finds the
 * release through that setting. The updater tests use a generated shell script, a stub msiexec
 * found on the PATH and the pid of a process that has already exited. They rely on Unix file
 * modes, /bin/sh and the `true` command.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Rallano.Updates;

namespace Rallano.Tests;

[Collection("AppData")]
public class UpdateTests
{
    [Fact]
    public void Manifest_ReadsFlexibleKeysStringSizeAndLowercasesHash()
    {
        // Keys are accepted in camelCase, snake_case and mixed case. The string size is parsed,
        // the hash is trimmed and lower-cased, an empty notes URL stays "", a blank date becomes
        // null, and the signature status is lower-cased.
        Assert.True(ReleaseManifest.TryParse("""{"version":"1.4.2-beta","numericVersion":"1.4.2","downloadUrl":"https://x.test/R.msi","Sha256":" ABCDEF ","size":"1048576","releaseNotesUrl":"","published_at":" ","channel":"beta","signatureStatus":"Signed"}""", out var m, out _));
        Assert.Equal(new ReleaseManifest("1.4.2-beta", "1.4.2", "https://x.test/R.msi", "abcdef", 1048576, "", null, "beta", "signed"), m);
    }

    [Fact]
    public void Manifest_VersionFieldsBackfillEachOther()
    {
        // The numeric version comes from "v1.4.2" with the "v" removed.
        Assert.True(ReleaseManifest.TryParse("""{"version":"v1.4.2","download_url":"http://x.test/a","sha256":"ab"}""", out var m, out _));
        Assert.Equal(("v1.4.2", "1.4.2"), (m!.Version, m.NumericVersion));
        // A manifest with only a numeric version uses it as the display version too.
        Assert.True(ReleaseManifest.TryParse("""{"numeric_version":"2.0.1","download_url":"http://x.test/a","sha256":"ab"}""", out m, out _));
        Assert.Equal(("2.0.1", "2.0.1"), (m!.Version, m.NumericVersion));
    }

    /// <summary>
    /// Each case omits or spoils one required field. For "[]" only a non-empty error is required,
    /// while "null" has its own exact message.
    /// </summary>
    [Theory]
    [InlineData("null", "Manifest is not a JSON object.")]
    [InlineData("""{"download_url":"https://x.test/a","sha256":"ab"}""", "Manifest missing version.")]
    [InlineData("""{"version":"1.0.0","sha256":"ab"}""", "Manifest missing download_url.")]
    [InlineData("""{"version":"1.0.0","download_url":"https://x.test/a"}""", "Manifest missing sha256.")]
    [InlineData("""{"version":"1.0.0","download_url":"ftp://x.test/a","sha256":"ab"}""", "download_url must be an absolute http(s) URL.")]
    [InlineData("[]", null)]
    public void Manifest_RejectsIncompleteOrInvalid(string json, string? error)
    {
        // On failure the out manifest is always null.
        Assert.False(ReleaseManifest.TryParse(json, out var m, out string e));
        Assert.Null(m);
        if (error is null) Assert.NotEmpty(e); else Assert.Equal(error, e);
    }

    [Fact]
    public void Version_NormalizesAndParsesTags()
    {
        // Trims, drops a leading "V" in any case, then cuts the pre-release and build suffixes.
        Assert.Equal("1.2.3", ReleaseVersion.Normalize(" V1.2.3-rc.1+build.5 "));
        Assert.True(ReleaseVersion.TryParse("v1.0.0", out var v));
        Assert.Equal(new Version(1, 0, 0), v);
        // Letters after the last number are ignored, but a single number like "7" or a blank
        // string does not parse.
        Assert.True(ReleaseVersion.TryParse("1.2.3beta", out v));
        Assert.Equal(new Version(1, 2, 3), v);
        Assert.False(ReleaseVersion.TryParse("7", out _));
        Assert.False(ReleaseVersion.TryParse(" ", out _));
    }

    [Fact]
    public void Version_IsNewerComparesNumerically()
    {
        Assert.True(ReleaseVersion.IsNewer("v1.0.0", "0.9.0"));
        // The comparison is numeric, so 10 beats 9 instead of sorting as text.
        Assert.True(ReleaseVersion.IsNewer("1.10", "1.9"));
        // With `System.Version`, the missing build part of "1.2" counts as -1, which is below 0,
        // so "1.2.0" is newer.
        Assert.True(ReleaseVersion.IsNewer("1.2.0", "1.2"));
        Assert.False(ReleaseVersion.IsNewer("1.0.0", "v1.0.0"));
        // An unparseable running version such as "dev" never reports a newer release.
        Assert.False(ReleaseVersion.IsNewer("2.0.0", "dev"));
    }

    [Fact]
    public void Version_DevBuildAndLabelLookBeforePlus()
    {
        // "-dev" counts in any case only before "+"; in build metadata it is ignored.
        Assert.True(ReleaseVersion.LooksLikeDevelopmentBuild("0.9.0-DEV+abc"));
        Assert.False(ReleaseVersion.LooksLikeDevelopmentBuild("1.0.0+x-dev"));
        // The label trims and drops the build metadata but keeps the pre-release part; a blank
        // version uses the fallback.
        Assert.Equal("0.9.0-dev", ReleaseVersion.DisplayLabel(" 0.9.0-dev+abc "));
        Assert.Equal("x", ReleaseVersion.DisplayLabel(" ", "x"));
    }

    /// <summary>
    /// Binding a TCP listener to port 0 yields a free port, which is released before HttpListener
    /// claims it. Every request gets the same body, and the loop ends when disposing the listener
    /// makes GetContextAsync throw, which the empty catch absorbs.
    /// </summary>
    static HttpListener Serve(TempAppData data, byte[] body, string size, string sha)
    {
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        var l = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        _ = Task.Run(async () =>
        {
            try { while (true) { var c = await l.GetContextAsync(); c.Response.ContentLength64 = body.Length; await c.Response.OutputStream.WriteAsync(body); c.Response.Close(); } }
            catch { }
        });
        string manifest = Path.Combine(data.Root, "latest.json");
        // Double-dollar interpolation lets single braces stay JSON; size is inserted as a raw
        // token, so "1" becomes a JSON number.
        File.WriteAllText(manifest, $$"""{"version":"1.4.2","download_url":"http://127.0.0.1:{{port}}/Rallano.msi","sha256":"{{sha}}","size":{{size}}}""");
        // The "manifest" setting is a local file path, which makes the check read this file.
        File.WriteAllText(Path.Combine(data.Settings, "updates.json"), JsonSerializer.Serialize(new { manifest }));
        return l;
    }

    [Fact]
    public async Task Check_RaisesAvailableOnlyForNewerRelease()
    {
        using var data = new TempAppData();
        // A check alone never downloads, so the fake hash "ab" is not verified here.
        using var l = Serve(data, [1], "1", "ab");
        var seen = new List<UpdateSnapshot>();
        var newer = new UpdateCheck { RunningVersion = "1.4.1" };
        newer.Changed += seen.Add;
        Assert.True(await newer.CheckAsync());
        // Running 1.4.1 against 1.4.2 raises exactly one Available snapshot.
        Assert.Equal([new UpdateSnapshot(UpdatePhase.Available, "1.4.2")], seen);
        var older = new UpdateCheck { RunningVersion = "1.5.0" };
        older.Changed += seen.Add;
        // The older check shares the same list, but running 1.5.0 makes 1.4.2 not newer, so no
        // event is added and Current stays null.
        Assert.False(await older.CheckAsync());
        Assert.Single(seen);
        Assert.Null(older.Current);
    }

    [Fact]
    public async Task Check_NoSettingIsSilentAndBadManifestFails()
    {
        using var data = new TempAppData();
        var check = new UpdateCheck { RunningVersion = "1.0.0" };
        // With no updates.json, the check returns false without recording a failure.
        Assert.False(await check.CheckAsync());
        Assert.Null(check.Current);
        string manifest = Path.Combine(data.Root, "latest.json");
        File.WriteAllText(manifest, """{"version":"2.0.0","download_url":"https://x.test/a"}""");
        File.WriteAllText(Path.Combine(data.Settings, "updates.json"), JsonSerializer.Serialize(new { manifest }));
        Assert.False(await check.CheckAsync());
        // A manifest error becomes a Failed snapshot, with its message prefixed by "Update
        // manifest: ".
        Assert.Equal(new UpdateSnapshot(UpdatePhase.Failed, null, Error: "Update manifest: Manifest missing sha256."), check.Current);
    }

    [Fact]
    public async Task Download_VerifiedInstallerIsReadyToInstall()
    {
        using var data = new TempAppData();
        byte[] body = RandomNumberGenerator.GetBytes(300_000);
        // Convert.ToHexString gives upper-case hex; the parser lower-cases it before comparison.
        using var l = Serve(data, body, body.Length.ToString(), Convert.ToHexString(SHA256.HashData(body)));
        var seen = new List<UpdateSnapshot>();
        var check = new UpdateCheck { RunningVersion = "1.0.0" };
        check.Changed += seen.Add;
        // No check runs first, yet the download still finds the release and succeeds.
        Assert.True(await check.DownloadAsync());
        // Progress reaches 1.0 just before the ReadyToInstall snapshot.
        Assert.Equal(new UpdateSnapshot(UpdatePhase.Downloading, "1.4.2", 1.0), seen[^2]);
        Assert.Equal(new UpdateSnapshot(UpdatePhase.ReadyToInstall, "1.4.2"), seen[^1]);
        // The verified file is named after the manifest version.
        Assert.Equal(body, File.ReadAllBytes(Path.Combine(UpdateCheck.DownloadFolder, "Rallano-1.4.2.msi")));
        // A later check that finds a newer release leaves nothing ready to install.
        string manifest = Path.Combine(data.Root, "latest.json");
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("1.4.2", "1.5.0"));
        Assert.True(await check.CheckAsync());
        Assert.False(check.StartInstaller());
        // The newer check replaced the verified 1.4.2 download, so the installer refuses to start
        // and reports the 1.5.0 state.
        Assert.Equal(new UpdateSnapshot(UpdatePhase.Failed, "1.5.0", Error: "No verified update is ready to install."), check.Current);
    }

    [Theory]
    [InlineData("size", "Update download is 1000 bytes; the manifest says 1001.")]
    [InlineData("hash", "Update download does not match its SHA-256.")]
    [InlineData("signed", "Update download's Authenticode signature cannot be verified on this system.")]
    public async Task Download_SizeHashOrSignatureFailsAndRemovesFile(string fault, string error)
    {
        using var data = new TempAppData();
        byte[] body = new byte[1000];
        // The size case declares 1001 for a 1000-byte body, and the hash case declares 64 zeros.
        // The signed case keeps a correct size and hash.
        using var l = Serve(data, body, fault == "size" ? "1001" : "1000", fault == "hash" ? new string('0', 64) : Convert.ToHexString(SHA256.HashData(body)));
        if (fault == "signed")
        {
            string manifest = Path.Combine(data.Root, "latest.json");
            // The manifest text has one "{", so this adds "signature_status" as its first key; a
            // signed release then needs an Authenticode check that this system cannot perform.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("{", """{"signature_status":"signed",""", StringComparison.Ordinal));
        }
        var check = new UpdateCheck { RunningVersion = "1.0.0" };
        Assert.False(await check.DownloadAsync());
        Assert.Equal(new UpdateSnapshot(UpdatePhase.Failed, "1.4.2", Error: error), check.Current);
        // Every failing case leaves the download folder empty.
        Assert.Empty(Directory.GetFiles(UpdateCheck.DownloadFolder));
    }

    [Fact]
    public void InstallerStartInfo_PassesUpdaterArguments()
    {
        var psi = UpdateCheck.InstallerStartInfo("/opt/upd", "/tmp/a b.msi", 42, "1.4.2", "/opt/Rallano");
        Assert.Equal("/opt/upd", psi.FileName);
        // Each value is a separate argument, so the path with a space needs no quoting.
        Assert.Equal(["--msi", "/tmp/a b.msi", "--pid", "42", "--version", "1.4.2", "--relaunch", "/opt/Rallano"], psi.ArgumentList);
        Assert.False(psi.UseShellExecute);
    }

    /// <summary>
    /// The pid of a finished process, so the updater's wait for it ends at once.
    /// </summary>
    static readonly int Gone = ExitedPid();
    static int ExitedPid() { using var p = Process.Start("true")!; p.WaitForExit(); return p.Id; }

    /// <summary>
    /// Builds a work folder whose home/.local/share stands in for the data folder. relaunch.sh
    /// writes a "relaunched" marker, and the execute bit lets the updater start it.
    /// </summary>
    static string Work()
    {
        string w = Directory.CreateTempSubdirectory("rallano-upd-").FullName;
        Directory.CreateDirectory(Path.Combine(w, "home", ".local", "share"));
        string s = Path.Combine(w, "relaunch.sh");
        File.WriteAllText(s, $"#!/bin/sh\necho ok > '{w}/relaunched'\n");
        File.SetUnixFileMode(s, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return w;
    }

    static (int Code, string Err, string[] Log) Run(string w, IEnumerable<string> args, string exit = "0")
    {
        // Walks up from the test output folder until it finds the stubs folder holding
        // msiexec.exe.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "stubs", "msiexec.exe"))) d = d.Parent!;
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "RallanoUpdater")) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        // Putting the stubs first on the PATH makes the updater run the stub msiexec.
        psi.Environment["PATH"] = Path.Combine(d.FullName, "stubs") + ":" + psi.Environment["PATH"];
        psi.Environment["HOME"] = Path.Combine(w, "home");
        // With XDG_DATA_HOME gone, the updater log falls under HOME/.local/share.
        psi.Environment.Remove("XDG_DATA_HOME");
        psi.Environment["MSIEXEC_STUB_LOG"] = Path.Combine(w, "msiexec.log");
        // The stub records its command line in the log file and exits with this code.
        psi.Environment["MSIEXEC_STUB_EXIT"] = exit;
        using var p = Process.Start(psi)!;
        // stderr is read asynchronously while stdout is drained, so neither pipe can fill and
        // block the child.
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        string log = Path.Combine(w, "home", ".local", "share", "SOLRIVAN", "Rallano", "Updates", "updater.log");
        // The first space-separated field of each log line is cut off, leaving the message text.
        return (p.ExitCode, err.Result, File.Exists(log) ? File.ReadAllLines(log).Select(x => x[(x.IndexOf(' ') + 1)..]).ToArray() : []);
    }

    [Fact]
    public void Updater_InstallsThenRelaunches()
    {
        // The space in the msi name exercises quoting in the updater log.
        string w = Work(), msi = Path.Combine(w, "Rallano 1.4.2.msi"), script = Path.Combine(w, "relaunch.sh");
        File.WriteAllBytes(msi, [1]);
        // Only the argument list is used, so the updater path passed here is empty.
        var r = Run(w, UpdateCheck.InstallerStartInfo("", msi, Gone, "1.4.2", script).ArgumentList);
        Assert.Equal(0, r.Code);
        // The stub sees the path as one argument, while the updater log shows it quoted.
        Assert.Equal($"msiexec.exe /i {msi}\n", File.ReadAllText(Path.Combine(w, "msiexec.log")));
        Assert.True(File.Exists(Path.Combine(w, "relaunched")));
        Assert.Equal([$"waiting for pid={Gone}", $"msiexec /i \"{msi}\"", "msiexec exit=0", $"relaunched {script}"], r.Log);
    }

    // Linux keeps only the low 8 bits of an exit code, so 1602 (cancel) and 3010 (reboot) cannot be tested here.
    [Fact]
    public void Updater_InstallerFailurePassesCodeAndStillRelaunches()
    {
        string w = Work(), msi = Path.Combine(w, "R.msi"), script = Path.Combine(w, "relaunch.sh");
        File.WriteAllBytes(msi, [1]);
        // No --version is given, and the stub exits with 66.
        var r = Run(w, ["--msi", msi, "--pid", Gone.ToString(), "--relaunch", script], "66");
        // The installer's exit code becomes the updater's own, and the relaunch still happens.
        Assert.Equal(66, r.Code);
        Assert.True(File.Exists(Path.Combine(w, "relaunched")));
        Assert.Equal(["msiexec exit=66", "install failed or canceled; attempting relaunch", $"relaunched {script}"], r.Log[^3..]);
    }

    [Fact]
    public void Updater_MissingMsiRelaunchesWithoutInstalling()
    {
        string w = Work(), msi = Path.Combine(w, "none.msi"), script = Path.Combine(w, "relaunch.sh");
        var r = Run(w, ["--msi", msi, "--pid", Gone.ToString(), "--relaunch", script]);
        // A missing msi gives exit code 3, and the relaunch still happens without running the
        // installer.
        Assert.Equal(3, r.Code);
        Assert.True(File.Exists(Path.Combine(w, "relaunched")));
        Assert.False(File.Exists(Path.Combine(w, "msiexec.log")));
        Assert.Equal([$"waiting for pid={Gone}", $"msi missing: {msi}", $"relaunched {script}"], r.Log);
    }

    [Theory]
    [InlineData("--msi a.msi --pid abc --relaunch r.sh")]
    [InlineData("--msi a.msi --pid 1")]
    public void Updater_BadArgumentsPrintUsage(string args)
    {
        string w = Work();
        // A non-numeric pid, or a missing --relaunch, ends with exit code 2 and the usage text on
        // stderr, before any log is written.
        var r = Run(w, args.Split(' '));
        Assert.Equal(2, r.Code);
        Assert.Equal("Usage: RallanoUpdater --msi <path> --pid <pid> --version <ver> --relaunch <exe>\n", r.Err);
        Assert.Empty(r.Log);
    }
}
