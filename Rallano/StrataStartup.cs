/*
 * Reports and drives the local memory index by sending named actions ("status", "index", "graph")
 * through LocalActionAsync, which runs the native call on the thread pool and turns a null result
 * into an error string. EnsureStartedAsync runs at most once and holds the _connecting flag while
 * its status call is in flight, so ProbeAsync reports Connecting in that window instead of making
 * its own call. Other helpers read the enabled flag from the settings file, locate strata.exe
 * beside the app or on PATH, build a hidden process start for it, and query HTTP endpoints on the
 * loopback port with short timeouts.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace Rallano;

/// <summary>
/// Opens the local strata index for RallanoGPT and reports its state.
/// Settings live in %LOCALAPPDATA%/RallanoGPT/strata.json: { "enabled": true, ... }.
/// </summary>
internal static class StrataStartup
{
    private const string HealthUrl = "http://127.0.0.1:8765/api/stats";
    private const string AutoSyncUrl = "http://127.0.0.1:8765/api/auto-sync";
    private const string SyncNowUrl = "http://127.0.0.1:8765/api/sync/now";
    private const string GraphApiUrl = "http://127.0.0.1:8765/api/graph";
    /// <summary>
    /// These flags are ints so Interlocked and Volatile can set and read them across threads; 1
    /// means set and 0 means clear.
    /// </summary>
    private static int _started;
    private static int _connecting;
    private static int _startFailed;
    private static string _lastError = "";

    internal static string SettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RallanoGPT", "strata.json");

    internal readonly record struct IndexChromePayload(bool Reachable, string? StatsJson, string? SyncJson);

    /// <summary>
    /// Returns true only when the file parses and its root has "enabled" set to the JSON literal
    /// true, so a string "true" or the number 1 both give false. A missing, unreadable or malformed
    /// file also gives false.
    /// </summary>
    internal static bool IsConfigured(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("enabled", out var enabled)
                   && enabled.ValueKind == JsonValueKind.True;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The search order is baseDirectory/strata/strata.exe, then baseDirectory/strata.exe, then
    /// each PATH entry in turn. The first file that exists is returned as a full path, and null is
    /// returned if none is found.
    /// </summary>
    internal static string? FindExecutable(string baseDirectory, string? searchPath = null)
    {
        var sibling = Path.Combine(baseDirectory, "strata", "strata.exe");
        if (File.Exists(sibling)) return Path.GetFullPath(sibling);
        var directSibling = Path.Combine(baseDirectory, "strata.exe");
        if (File.Exists(directSibling)) return Path.GetFullPath(directSibling);
        // A non-null searchPath replaces the environment PATH; if both are null, the loop splits
        // an empty string and checks no entries.
        searchPath ??= Environment.GetEnvironmentVariable("PATH");
        foreach (var segment in (searchPath ?? "").Split(Path.PathSeparator,
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                // Surrounding quotes are stripped from each entry. An entry that makes path
                // handling throw one of the listed exceptions is skipped, and the scan goes on to
                // the next one.
                var candidate = Path.Combine(segment.Trim('"'), "strata.exe");
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }

            catch (Exception e) when (e is ArgumentException or NotSupportedException
                                           or PathTooLongException or IOException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Runs the executable directly with the single argument "app", without a shell and without a
    /// console window.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(string executable)
        => new()
        {
            FileName = executable,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "app" }
        };

    /// <summary>
    /// Boot-time STRATA ensure. Safe to call once; subsequent calls are no-ops.
    /// </summary>
    internal static async Task EnsureStartedAsync(Action<string> log)
    {
        // Exchange returns the previous value, so only the first caller sees 0 and goes on. Every
        // later call returns at once, even when the first attempt failed, because _started is
        // never cleared.
        if (Interlocked.Exchange(ref _started, 1) != 0)
            return;
        // Connecting is raised before the status call so that concurrent ProbeAsync calls report
        // Connecting. The failure flag and the last error are reset for this attempt.
        Interlocked.Exchange(ref _connecting, 1);
        Interlocked.Exchange(ref _startFailed, 0);
        _lastError = "";
        try
        {
            var status = await LocalActionAsync("status", "{}");
            // A null Json means the native action failed; throwing here sends its error text into
            // the catch, where it is recorded and logged.
            if (status.Json is null)
                throw new InvalidOperationException(status.Error);
            log("Rallano Memory: native local index available");
        }
        catch (Exception e)
        {
            _lastError = e.Message;
            Interlocked.Exchange(ref _startFailed, 1);
            log($"STRATA startup: {e.Message}");
        }
        finally
        {
            // This is cleared in finally so ProbeAsync stops reporting Connecting whether startup
            // succeeded or threw.
            Interlocked.Exchange(ref _connecting, 0);
        }
    }

    internal static async Task<StrataLinkStatus> ProbeAsync()
    {
        if (Volatile.Read(in _connecting) != 0)
            return new StrataLinkStatus(StrataLinkState.Connecting, "Opening local Rallano Memory…");
        var result = await LocalActionAsync("status", "{}");
        if (result.Json is not null)
            return new StrataLinkStatus(StrataLinkState.Online, "Local Rallano Memory online");
        // A blank or whitespace error falls back to a fixed caption; for example, an error of ""
        // gives "Local Memory unavailable".
        return new StrataLinkStatus(StrataLinkState.Error,
            string.IsNullOrWhiteSpace(result.Error) ? "Local Memory unavailable" : result.Error);
    }

    /// <summary>
    /// Returns true only for a 200 response whose JSON root has "running": true. Any other status,
    /// a failed or timed-out request, or malformed JSON gives false. The caller owns the client and
    /// its timeout.
    /// </summary>
    private static async Task<bool> IsSyncingAsync(HttpClient client)
    {
        try
        {
            using var response = await client.GetAsync(AutoSyncUrl);
            if (response.StatusCode != HttpStatusCode.OK) return false;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStreamAsync());
            return doc.RootElement.TryGetProperty("running", out var running)
                   && running.ValueKind == JsonValueKind.True;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                       or JsonException)
        {
            return false;
        }
    }

    /// <summary>Read index stats for the all-view chrome. Best-effort.</summary>
    internal static async Task<IndexChromePayload> ReadIndexChromeAsync()
    {
        // Reachable mirrors whether the status action returned JSON; the sync field is always null
        // here.
        var status = await LocalActionAsync("status", "{}");
        return new IndexChromePayload(status.Json is not null, status.Json, null);
    }

    /// <summary>Start a full re-index of the local memory.</summary>
    internal static async Task<bool> RequestSyncNowAsync()
    {
        // Success means the native "index" action returned JSON; any error text is dropped.
        var result = await LocalActionAsync("index", "{}");
        return result.Json is not null;
    }

    /// <summary>Read the topology graph JSON, optionally limited by hours and project.</summary>
    internal static async Task<string?> ReadGraphAsync(int? hours = 720, string? project = null)
    {
        // The anonymous object always serializes both keys, and null is written as JSON null; for
        // example, the defaults give {"hours":720,"project":null}.
        var payload = JsonSerializer.Serialize(new { hours, project });
        var result = await LocalActionAsync("graph", payload);
        if (result.Json is null) return null;
        using JsonDocument outer = JsonDocument.Parse(result.Json);
        // Two response shapes are accepted: a top-level "graph" property, or a "workspaces" array
        // in which the first item that has result.graph supplies the answer. Raw text is returned
        // because the document is disposed when the method exits.
        if (outer.RootElement.TryGetProperty("graph", out var single)) return single.GetRawText();
        if (outer.RootElement.TryGetProperty("workspaces", out var workspaces))
            foreach (JsonElement item in workspaces.EnumerateArray())
                if (item.TryGetProperty("result", out var inner)
                    && inner.TryGetProperty("graph", out var graph))
                    return graph.GetRawText();
        return null;
    }

    /// <summary>
    /// Creates its own client with a 750 ms timeout. Healthy means a 200 response whose JSON root
    /// has a "by_kind" array; a timeout surfaces as TaskCanceledException and counts as unhealthy.
    /// </summary>
    private static async Task<bool> IsHealthyAsync()
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(750) };
        try
        {
            using var response = await client.GetAsync(HealthUrl);
            if (response.StatusCode != HttpStatusCode.OK) return false;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStreamAsync());
            return doc.RootElement.TryGetProperty("by_kind", out var kinds)
                   && kinds.ValueKind == JsonValueKind.Array;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The blocking native call runs on the thread pool so callers can await it. The error string
    /// is empty on success and holds the native error text otherwise.
    /// </summary>
    internal static async Task<(string? Json, string Error)> LocalActionAsync(string action, string payload)
        => await Task.Run(() =>
        {
            var json = NativeCore.LocalMemoryAction(action, payload, out var error);
            return json is null ? (null, error) : (json, "");
        });
}
