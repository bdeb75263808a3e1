/*
 * Runs a background sync of local memory to a remote index on a timer. Each run first indexes
 * locally through the native core. If the core reports remote capability, the run then drains
 * queued job writebacks, uploads changed documents in batches of 25, and checks remote identity
 * before it records success. One single-slot semaphore serializes timer runs, manual syncs and job
 * writebacks. Timer and manual runs skip when the slot is taken, while writebacks wait for it.
 * Three files under local application data hold per-document fingerprints, queued job payloads and
 * the last success time, and each is replaced through a temporary file.
 */
using System.Text.Json;

namespace Rallano;

internal static class MemoryAutoSync
{
    /// <summary>
    /// Caps both job retries and document uploads per run, so a large backlog takes several runs to
    /// clear.
    /// </summary>
    private const int BatchSize = 25;
    /// <summary>
    /// Only one run or writeback uses the native calls and the state files at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static System.Threading.Timer? _timer;
    private static Action<string>? _log;
    /// <summary>
    /// Holds 1 while a run is in progress and is read by StatusJson. It is an int so that
    /// Interlocked and Volatile can be used on it.
    /// </summary>
    private static int _running;
    private static string _lastError = "";
    /// <summary>
    /// Loaded once when the class is first used, so status can show the previous session's success
    /// before any run finishes.
    /// </summary>
    private static string _lastSuccessfulSyncAt = LoadLastSuccessfulSyncAt();
    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RallanoGPT", "memory-sync.json");
    private static string JobWritebackPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RallanoGPT", "job-memory-writeback.json");
    private static string StatusPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RallanoGPT", "memory-sync-status.json");

    internal static void Start(Action<string> log)
    {
        _log = log;
        // The first run starts after 3 seconds and then every minute. Calling Start again only
        // replaces the log callback and keeps the existing timer.
        _timer ??= new System.Threading.Timer(
            static _ => _ = RunAsync(),
            null,
            TimeSpan.FromSeconds(3),
            TimeSpan.FromMinutes(1));
    }

    internal static void Stop()
    {
        // The timer is swapped out atomically, so concurrent Stop calls dispose it only once.
        Interlocked.Exchange(ref _timer, null)?.Dispose();
        _log = null;
    }

    /// <summary>
    /// Uses the same non-waiting gate as timer runs, so it returns false at once if a run or
    /// writeback is in progress.
    /// </summary>
    internal static Task<bool> SyncNowAsync() => RunAsync();

    internal static string StatusJson()
    {
        // Empty strings become null in the output, so "no error yet" and "never synced" are
        // reported as JSON null.
        var lastSuccessfulSyncAt = Volatile.Read(ref _lastSuccessfulSyncAt);
        var lastError = Volatile.Read(ref _lastError);
        return JsonSerializer.Serialize(new
        {
            running = Volatile.Read(ref _running) == 1,
            lastSuccessfulSyncAt = lastSuccessfulSyncAt.Length == 0 ? null : lastSuccessfulSyncAt,
            lastError = lastError.Length == 0 ? null : lastError
        });
    }

    internal static async Task WritebackJobAsync(JobRow job)
    {
        // Jobs that fail the payload checks are dropped silently and never reach the queue.
        if (!JobMemoryWriteback.TryCreatePayload(job, out var payload)) return;
        await Gate.WaitAsync();
        try
        {
            // The payload is saved to disk before any upload is tried, so it survives a failed
            // upload or a restart. A second writeback for the same job id replaces the first.
            var pending = LoadPendingJobWritebacks();
            pending[job.JobId] = payload;
            SavePendingJobWritebacks(pending);
            // Without remote capability the entry stays queued for FlushPendingJobWritebacksAsync
            // in a later run.
            if (!CanSync())
            {
                _log?.Invoke($"Rallano Memory Job writeback queued: {job.JobId}");
                return;
            }

            if (!await TrySyncPayloadAsync(payload, "Rallano Memory Job writeback"))
            {
                _log?.Invoke($"Rallano Memory Job writeback retained for retry: {job.JobId}");
                return;
            }
            // The entry is removed only after the upload reports ok, and then the queue file is
            // rewritten.
            pending.Remove(job.JobId);
            SavePendingJobWritebacks(pending);
            _log?.Invoke($"Rallano Memory Job writeback: {job.JobId}");
        }
        catch (Exception error)
        {
            // Errors are logged and not rethrown, so callers never see a writeback failure.
            _log?.Invoke($"Rallano Memory Job writeback failed: {error.Message}");
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task<bool> RunAsync()
    {
        // A zero timeout makes an overlapping timer tick return false instead of piling up behind
        // the gate.
        if (!await Gate.WaitAsync(0)) return false;
        Interlocked.Exchange(ref _running, 1);
        // Clears any error from an earlier run, so status reflects only this run's outcome.
        _lastError = "";
        try
        {
            var indexed = await Task.Run(() =>
            {
                var json = NativeCore.LocalMemoryAction("index", "{}", out var failure);
                return json is not null
                    ? (json: json, error: "")
                    : (json: null, error: failure);
            });
            // A null result from the native call or a reply without "ok": true both count as
            // failure. The native error text takes priority over the reply's message.
            var indexFailed = indexed.json is null || !Succeeded(indexed.json);
            if (indexFailed)
            {
                var localError = indexed.error.Length > 0
                    ? indexed.error
                    : FailureMessage(indexed.json);
                _log?.Invoke($"Rallano Memory local ingest: {localError}");
            }
            // When local-only, the run ends here and its result depends only on the index step.
            // When remote is available, an index failure is logged but the run goes on to upload.
            if (!CanSync())
            {
                _lastError = indexFailed
                    ? (indexed.error.Length > 0 ? indexed.error : FailureMessage(indexed.json))
                    : "";
                return !indexFailed;
            }

            // Documents are not uploaded until the job queue is fully drained.
            if (!await FlushPendingJobWritebacksAsync()) return false;
            var projectRoots = ProjectRoots().ToList();
            // Builds project names from the last path segment, after trimming trailing separators,
            // so "C:\src\Alpha\" gives "Alpha". The set ignores case.
            var projectNames = projectRoots
                .Select(path => Path.GetFileName(Path.TrimEndingDirectorySeparator(path)))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var roots = MemoryCatalog.Roots(projectRoots, KnowledgeRoots());
            var documents = await Task.Run(() => MemoryCatalog.Scan(roots));
            var state = LoadState();
            var pending = MemorySyncPlanner.Pending(
                MemorySyncPlanner.InProjects(documents, projectNames),
                state);
            var stateChanged = false;
            var synced = 0;
            // Stops at the first failed upload and returns false, keeping that error as the last
            // error.
            foreach (var document in pending.Take(BatchSize))
            {
                var payload = JsonSerializer.Serialize(new
                {
                    project = document.Project,
                    kind = document.Kind,
                    title = document.Title,
                    summary = document.Summary,
                    source = MemorySyncPlanner.Source(document)
                });
                var uploaded = await Task.Run(() =>
                {
                    var json = NativeCore.StrataAction("sync_memory", payload, out var failure);
                    return json is not null
                        ? (json: json, error: "")
                        : (json: null, error: failure);
                });
                if (uploaded.json is null || !Succeeded(uploaded.json))
                {
                    var error = uploaded.error.Length > 0
                        ? uploaded.error
                        : FailureMessage(uploaded.json);
                    _log?.Invoke(
                        $"Rallano Memory auto-sync paused for {document.Project}: {error}");
                    _lastError = error;
                    return false;
                }
                // Fingerprints are keyed by document path and written to disk only once the batch
                // loop has finished.
                state[document.Path] = MemorySyncPlanner.Fingerprint(document);
                stateChanged = true;
                synced += 1;
            }
            if (stateChanged)
            {
                SaveState(state);
                _lastError = "";
                // For example, with 60 pending documents the log reports 25 uploaded and 35
                // remaining.
                var remaining = Math.Max(0, pending.Count - synced);
                _log?.Invoke(
                    $"Rallano Memory auto-sync: uploaded {synced} local document(s); {remaining} remaining");
            }
            // When documents remain, the run returns true without the remote check or a success
            // record, so success is recorded only on a run that uploads everything still pending.
            if (pending.Count > synced) return true;
            if (!await TryRemoteReadAsync()) return false;
            RecordSuccessfulSync();
            return true;
        }
        catch (Exception error)
        {
            _lastError = error.Message;
            _log?.Invoke($"Rallano Memory auto-sync: {error.Message}");
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
            Gate.Release();
        }
    }

    private static async Task<bool> FlushPendingJobWritebacksAsync()
    {
        // Even an empty queue reports true, so document upload can go ahead.
        var pending = LoadPendingJobWritebacks();
        if (pending.Count == 0) return true;
        var initialCount = pending.Count;
        var changed = false;
        // ToList takes a snapshot, so removing entries from the dictionary does not disturb the
        // loop.
        foreach (var item in pending.Take(BatchSize).ToList())
        {
            var synced = await TrySyncPayloadAsync(item.Value, "Rallano Memory Job writeback retry");
            if (!synced) return false;
            pending.Remove(item.Key);
            changed = true;
            _log?.Invoke($"Rallano Memory Job writeback retry: {item.Key}");
        }
        if (changed) SavePendingJobWritebacks(pending);
        // Returns false while more than one batch was queued. With 30 entries, the first run sends
        // 25 and returns false, and the next run sees 5 and returns true.
        return initialCount <= BatchSize;
    }

    private static async Task<bool> TryRemoteReadAsync()
    {
        var result = await Task.Run(() =>
        {
            var json = NativeCore.StrataAction("vault_whoami", "{}", out var failure);
            return json is not null
                ? (json: json, error: "")
                : (json: null, error: failure);
        });
        // A successful "vault_whoami" call is what confirms the remote side is reachable before
        // success is recorded.
        if (result.json is not null && Succeeded(result.json)) return true;
        var error = result.error.Length > 0
            ? result.error
            : FailureMessage(result.json);
        _lastError = error;
        _log?.Invoke($"Rallano Memory remote pull check failed: {error}");
        return false;
    }

    /// <summary>
    /// Shared by queued and direct job writebacks. The label only sets the prefix of the log
    /// message, and a failure also sets the last error.
    /// </summary>
    private static async Task<bool> TrySyncPayloadAsync(string payload, string label)
    {
        var result = await Task.Run(() =>
        {
            var json = NativeCore.StrataAction("sync_memory", payload, out var failure);
            return json is not null
                ? (json: json, error: "")
                : (json: null, error: failure);
        });
        if (result.json is not null && Succeeded(result.json)) return true;
        var error = result.error.Length > 0
            ? result.error
            : FailureMessage(result.json);
        _lastError = error;
        _log?.Invoke($"{label} failed: {error}");
        return false;
    }

    private static bool CanSync()
    {
        try
        {
            // Runs on the caller's thread; in WritebackJobAsync that is while holding the gate.
            var capabilities = NativeCore.LocalMemoryAction("capabilities", "{}", out _);
            if (string.IsNullOrWhiteSpace(capabilities)) return false;
            using var document = JsonDocument.Parse(capabilities);
            // A missing or non-boolean "remote" value, or any exception from the call or the
            // parse, is treated as local-only.
            return document.RootElement.TryGetProperty("remote", out var value)
                && value.GetBoolean();
        }
        catch
        {
            return false;
        }
    }

    private static bool Succeeded(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("ok", out var value)
                && value.GetBoolean();
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string FailureMessage(string? json)
    {
        // Used when the native call gave no error text, so there is always some message to log.
        if (string.IsNullOrWhiteSpace(json)) return "remote API request failed";
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("message", out var value)
                ? value.GetString() ?? "remote API request failed"
                : "remote API request failed";
        }
        catch (JsonException)
        {
            return "remote API returned invalid JSON";
        }
    }

    private static Dictionary<string, string> LoadState()
    {
        try
        {
            // Paths compare case-insensitively. A missing, unreadable or malformed file yields an
            // empty map.
            if (!File.Exists(StatePath)) return new(StringComparer.OrdinalIgnoreCase);
            var state = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(StatePath));
            return state is null
                ? new(StringComparer.OrdinalIgnoreCase)
                : new(state, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception error) when (
            error is IOException
            || error is UnauthorizedAccessException
            || error is JsonException)
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void SaveState(IReadOnlyDictionary<string, string> state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        var temporaryPath = StatePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state));
        // Writing to a temporary file and then moving it over the target means a reader sees
        // either the whole old file or the whole new one.
        File.Move(temporaryPath, StatePath, overwrite: true);
    }

    private static string LoadLastSuccessfulSyncAt()
    {
        try
        {
            if (!File.Exists(StatusPath)) return "";
            using var document = JsonDocument.Parse(File.ReadAllText(StatusPath));
            // A missing or non-string "last_success_at" is read as never synced.
            return document.RootElement.TryGetProperty("last_success_at", out var value)
                   && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : "";
        }
        catch (Exception error) when (
            error is IOException
            || error is UnauthorizedAccessException
            || error is JsonException)
        {
            return "";
        }
    }

    private static void RecordSuccessfulSync()
    {
        // Uses the round-trip "O" format in UTC, so the stored text keeps full precision and its
        // offset.
        var timestamp = DateTimeOffset.UtcNow.ToString("O");
        Directory.CreateDirectory(Path.GetDirectoryName(StatusPath)!);
        var temporaryPath = StatusPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new
        {
            last_success_at = timestamp
        }));
        File.Move(temporaryPath, StatusPath, overwrite: true);
        _lastSuccessfulSyncAt = timestamp;
        _lastError = "";
        _log?.Invoke("Rallano Memory shared index synchronized");
    }

    private static Dictionary<string, string> LoadPendingJobWritebacks()
    {
        try
        {
            // Job ids compare ordinally, so ids that differ only in case are separate entries.
            if (!File.Exists(JobWritebackPath))
                return new(StringComparer.Ordinal);
            var pending = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(JobWritebackPath));
            return pending is null
                ? new(StringComparer.Ordinal)
                : new(pending, StringComparer.Ordinal);
        }
        catch (Exception error) when (
            error is IOException
            || error is UnauthorizedAccessException
            || error is JsonException)
        {
            // An unreadable queue is logged and treated as empty, and the next save overwrites the
            // file with only the entries added after that.
            _log?.Invoke(
                $"Rallano Memory Job writeback queue could not be read: {error.Message}");
            return new(StringComparer.Ordinal);
        }
    }

    private static void SavePendingJobWritebacks(IReadOnlyDictionary<string, string> pending)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(JobWritebackPath)!);
        var temporaryPath = JobWritebackPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(pending));
        File.Move(temporaryPath, JobWritebackPath, overwrite: true);
    }

    private static IEnumerable<string> ProjectRoots()
    {
        try
        {
            // ToList forces the parse to run inside the try, so a parse failure also yields no
            // roots.
            return ProjectRootRow.Parse(NativeCore.ProjectRootsJson()).Select(row => row.Path).ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Nothing runs until the caller enumerates. A failing native call, blank or malformed JSON, or
    /// a non-array root yields no roots.
    /// </summary>
    internal static IEnumerable<string> KnowledgeRoots()
    {
        string json;
        try { json = NativeCore.KnowledgeJson(); }
        catch { yield break; }
        if (string.IsNullOrWhiteSpace(json)) yield break;
        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch (JsonException) { yield break; }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Array) yield break;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // Only an explicit false disables an entry; an entry without "enabled" counts as
                // enabled.
                if (item.TryGetProperty("enabled", out var enabled)
                    && enabled.ValueKind == JsonValueKind.False)
                    continue;
                // Entries without a non-blank string "path" are skipped.
                if (item.TryGetProperty("path", out var path)
                    && path.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(path.GetString()))
                    yield return path.GetString()!;
            }
        }
    }
}
