using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Rallano.Updates;

/// <summary>
/// Reads the release manifest named in %LOCALAPPDATA%/RallanoGPT/updates.json
/// ({ "manifest": "&lt;file path or http(s) URL&gt;" }), downloads and verifies the installer, and hands
/// it to RallanoUpdater. Changed is raised on the context that called CheckAsync or DownloadAsync.
/// </summary>
internal sealed class UpdateCheck
{
    private static readonly HttpClient Http = new();
    private ReleaseManifest? _manifest;
    private string? _msiPath;

    /// <summary>The updater executable, beside the app unless set elsewhere.</summary>
    public static string UpdaterPath { get; set; } =
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "RallanoUpdater.exe" : "RallanoUpdater");

    public static string SettingsPath => Path.Combine(LocalAppData, "RallanoGPT", "updates.json");

    /// <summary>Where the installer is saved; the updater writes its log here too.</summary>
    public static string DownloadFolder => Path.Combine(LocalAppData, "SOLRIVAN", "Rallano", "Updates");

    // DoNotVerify: without it a missing folder (a fresh Linux home) gives "" and a path relative to the
    // working directory.
    private static string LocalAppData => Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    public string RunningVersion { get; init; } = EntryVersion();

    /// <summary>The last snapshot raised, or null before any.</summary>
    public UpdateSnapshot? Current { get; private set; }

    public event Action<UpdateSnapshot>? Changed;

    /// <summary>
    /// True (and Available raised) when the manifest names a newer release. No setting means no check
    /// and no snapshot; an unreadable setting or manifest raises Failed.
    /// </summary>
    public async Task<bool> CheckAsync()
    {
        _manifest = null;
        _msiPath = null;
        try
        {
            if (!File.Exists(SettingsPath)) return false;
            using var settings = JsonDocument.Parse(await File.ReadAllTextAsync(SettingsPath));
            string? location = settings.RootElement.TryGetProperty("manifest", out var m) ? m.GetString()?.Trim() : null;
            if (string.IsNullOrEmpty(location)) return false;
            string json = location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? await Http.GetStringAsync(location)
                : await File.ReadAllTextAsync(location);
            if (!ReleaseManifest.TryParse(json, out var manifest, out string error)) return Fail("Update manifest: " + error);
            if (!ReleaseVersion.IsNewer(manifest!.NumericVersion, RunningVersion)) return false;
            _manifest = manifest;
            Report(new UpdateSnapshot(UpdatePhase.Available, manifest.Version));
            return true;
        }
        catch (Exception ex) { return Fail("Update check failed: " + ex.Message); }
    }

    /// <summary>
    /// Downloads the installer into DownloadFolder with Downloading progress, checks Size, Sha256 and,
    /// when the manifest requires it, the Authenticode signature, and raises ReadyToInstall; any
    /// failure raises Failed and removes the file. Checks first when no update is known yet.
    /// </summary>
    public async Task<bool> DownloadAsync()
    {
        if (_manifest is null && !await CheckAsync()) return false;
        ReleaseManifest m = _manifest!;
        ReleaseVersion.TryParse(m.NumericVersion, out Version version);
        string path = Path.Combine(DownloadFolder, $"Rallano-{version}.msi");
        _msiPath = null;
        string error;
        try
        {
            Report(new UpdateSnapshot(UpdatePhase.Downloading, m.Version));
            Directory.CreateDirectory(DownloadFolder);
            using var response = await Http.GetAsync(m.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long done = 0, shown = -1;
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var file = File.Create(path))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    // One snapshot per whole percent, and none when the length is unknown.
                    long percent = total > 0 ? done * 100 / total.Value : -1;
                    if (percent == shown) continue;
                    shown = percent;
                    Report(new UpdateSnapshot(UpdatePhase.Downloading, m.Version, (double)done / total!.Value));
                }
            }
            error = m.Size is long size && size != done ? $"Update download is {done} bytes; the manifest says {size}."
                : Convert.ToHexStringLower(sha.GetHashAndReset()) != m.Sha256 ? "Update download does not match its SHA-256."
                : m.RequiresAuthenticode ? AuthenticodeError(path)
                : "";
            if (error.Length == 0)
            {
                _msiPath = path;
                Report(new UpdateSnapshot(UpdatePhase.ReadyToInstall, m.Version));
                return true;
            }
        }
        catch (Exception ex) { error = "Update download failed: " + ex.Message; }
        if (File.Exists(path)) File.Delete(path);
        return Fail(error);
    }

    /// <summary>
    /// Starts RallanoUpdater on the verified installer for this process. True when it started and the
    /// app should now exit; otherwise Failed is raised.
    /// </summary>
    public bool StartInstaller()
    {
        if (_manifest is null || _msiPath is null || !File.Exists(_msiPath)) return Fail("No verified update is ready to install.");
        try
        {
            Process.Start(InstallerStartInfo(UpdaterPath, _msiPath, Environment.ProcessId, _manifest.Version, Environment.ProcessPath ?? ""))?.Dispose();
            return true;
        }
        catch (Exception ex) { return Fail("Could not start the updater: " + ex.Message); }
    }

    public static ProcessStartInfo InstallerStartInfo(string updater, string msi, int pid, string version, string relaunch) =>
        new(updater, ["--msi", msi, "--pid", pid.ToString(CultureInfo.InvariantCulture), "--version", version, "--relaunch", relaunch])
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };

    private static string EntryVersion()
    {
        Assembly? entry = Assembly.GetEntryAssembly();
        return entry?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? entry?.GetName().Version?.ToString() ?? "";
    }

    /// <summary>"" when the file's Authenticode signature verifies through the system's trust check.</summary>
    private static string AuthenticodeError(string path)
    {
        if (!OperatingSystem.IsWindows()) return "Update download's Authenticode signature cannot be verified on this system.";
        var fileInfo = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        IntPtr file = Marshal.AllocHGlobal(fileInfo.Size);
        try
        {
            Marshal.StructureToPtr(fileInfo, file, false);
            var data = new WinTrustData
            {
                Size = Marshal.SizeOf<WinTrustData>(),
                UiChoice = WtdUiNone,
                UnionChoice = WtdChoiceFile,
                File = file,
                StateAction = WtdStateActionVerify,
            };
            var action = GenericVerifyV2;
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            data.StateAction = WtdStateActionClose;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result == 0 ? "" : $"Update download's Authenticode signature does not verify (0x{result:X8}).";
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(file);
            Marshal.FreeHGlobal(file);
        }
    }

    private const int WtdUiNone = 2;
    private const int WtdChoiceFile = 1;
    private const int WtdStateActionVerify = 1;
    private const int WtdStateActionClose = 2;
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll")] private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProvFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    private bool Fail(string error)
    {
        Report(new UpdateSnapshot(UpdatePhase.Failed, _manifest?.Version, Error: error));
        return false;
    }

    private void Report(UpdateSnapshot snapshot)
    {
        Current = snapshot;
        Changed?.Invoke(snapshot);
    }
}
