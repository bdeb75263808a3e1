/*
 * Turns the sidecar's raw stats and sync JSON into a display-ready MemoryIndexSnapshot for the
 * index panel. Parse reads the stats document twice. The first pass sums per-kind counts from the
 * top level and from every workspaces[].result, and the second picks the latest last_indexed_at.
 * It then reads the running flag, timestamps and last error from the sync document, and Tone,
 * SyncedLabel and CountsLine format those values. A stats parse failure is folded into the Offline
 * tone, while a sync parse failure becomes a fixed error text.
 */
namespace Rallano;

using System.Linq;
using System.Globalization;
using System.Text.Json;

internal static class MemoryIndexChrome
{
    /// <summary>
    /// Always emits the four kinds in fixed order, showing 0 for any kind missing from the
    /// dictionary and ignoring any other keys. Lookups use the dictionary's own comparer, so the
    /// case-insensitive one built by Parse also matches "Plan". Example: {blueprint: 3, rule: 1}
    /// gives "blueprints: 3  ·  handoffs: 0  ·  plans: 0  ·  rules: 1".
    /// </summary>
    public static string CountsLine(IReadOnlyDictionary<string, int> counts)
    {
        int Count(string kind) => counts.TryGetValue(kind, out var c) ? c : 0;
        return string.Join(
            "  ·  ",
            "blueprints: " + Count("blueprint").ToString(CultureInfo.InvariantCulture),
            "handoffs: " + Count("handoff").ToString(CultureInfo.InvariantCulture),
            "plans: " + Count("plan").ToString(CultureInfo.InvariantCulture),
            "rules: " + Count("rule").ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Checks run in priority order: unreachable beats running, and running beats a recorded error.
    /// A running sync with a stale last_error therefore still shows Working, and a whitespace-only
    /// error counts as none.
    /// </summary>
    public static MemoryIndexTone Tone(bool reachable, bool running, string? lastError)
    {
        if (!reachable) return MemoryIndexTone.Offline;
        if (running) return MemoryIndexTone.Working;
        if (!string.IsNullOrWhiteSpace(lastError)) return MemoryIndexTone.Error;
        return MemoryIndexTone.Online;
    }

    /// <summary>
    /// Missing or blank input reads "never", and text that does not parse as a date is returned
    /// unchanged. A value with no offset is read as UTC, then shown in the machine's local zone to
    /// minute precision.
    /// </summary>
    public static string SyncedLabel(string? lastSuccessAt)
    {
        if (string.IsNullOrWhiteSpace(lastSuccessAt)) return "never";
        if (!DateTimeOffset.TryParse(
                lastSuccessAt,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            return lastSuccessAt;
        }

        return parsed
            .ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Prefix naming which index a timestamp came from.
    /// </summary>
    public static string IndexLabel(bool shared) => shared ? "Shared index: " : "Local index: ";

    /// <summary>
    /// Parses the combined stats + sync payloads the sidecar returns for the
    /// index panel.  `reachable == false` means the request itself failed (the
    /// sidecar is unreachable); `statsJson`/`syncJson` may be empty in that
    /// case.  Counts and index timestamps are read from stats (the top-level
    /// member and `workspaces[].result`); sync supplies the running flag,
    /// `last_success_at`, `last_started_at` and `last_error`.
    /// </summary>
    public static MemoryIndexSnapshot Parse(
        string? statsJson,
        string? syncJson,
        bool reachable,
        IReadOnlyDictionary<string, int>? fallbackCounts = null)
    {
        // Written only by TakeLastIndexed, which keeps the greatest value seen across the root and
        // all workspace results.
        string? lastIndexed = null;
        // Case-insensitive keys make "Plan" and "plan" from different workspaces merge into one
        // total.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Skips entries whose kind is not a string. A missing, non-numeric or out-of-int-range n
        // counts as 0 but still creates the key when kind is non-empty, and such a zero entry is
        // enough to block the fallback counts later. Example: a root plan of 2 plus one workspace
        // plan of 3 yields plan 5.
        void AddCounts(JsonElement root)
        {
            if (!root.TryGetProperty("by_kind", out var byKind)
                || byKind.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var entry in byKind.EnumerateArray())
            {
                if (!entry.TryGetProperty("kind", out var kindElement)
                    || kindElement.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var kind = kindElement.GetString() ?? "";
                var n = 0;
                if (entry.TryGetProperty("n", out var nEl) && nEl.ValueKind == JsonValueKind.Number && nEl.TryGetInt32(out var nVal))
                {
                    n = nVal;
                }

                if (kind.Length > 0)
                {
                    // Adding rather than assigning is what merges the top-level totals with every
                    // workspace's totals.
                    counts[kind] = counts.GetValueOrDefault(kind) + n;
                }
            }
        }

        // Picks the latest value by ordinal string comparison, so ISO-8601 values in one offset
        // sort chronologically. A blank candidate never replaces an earlier value.
        void TakeLastIndexed(JsonElement root)
        {
            if (!root.TryGetProperty("last_indexed_at", out var indexedElement)
                || indexedElement.ValueKind != JsonValueKind.String)
            {
                return;
            }

            var candidate = indexedElement.GetString();
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(lastIndexed)
                || string.CompareOrdinal(candidate, lastIndexed) > 0)
            {
                lastIndexed = candidate;
            }
        }

        // When the sidecar is unreachable, counts stay empty here, so only fallback counts can
        // fill them.
        if (reachable && !string.IsNullOrWhiteSpace(statsJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(statsJson);
                var root = doc.RootElement;
                AddCounts(root);
                if (root.TryGetProperty("workspaces", out var workspaces)
                    && workspaces.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ws in workspaces.EnumerateArray())
                    {
                        // Each workspaces[] entry carries its own stats under "result".
                        if (ws.TryGetProperty("result", out var result)
                            && result.ValueKind == JsonValueKind.Object)
                        {
                            AddCounts(result);
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // treated as unreachable below
                reachable = false;
            }
        }

        // When the index reports no counts, the caller's counts are used instead.
        if (counts.Count == 0 && fallbackCounts is not null)
        {
            // This runs only when counts is still empty, so any by_kind entry from stats, even one
            // with n 0, suppresses every fallback count.
            foreach (var (kind, count) in fallbackCounts)
            {
                counts[kind] = count;
            }
        }

        var running = false;
        string? lastSuccess = null;
        string? lastStarted = null;
        string? lastError = null;
        // Set only from sync's last_result.index; it is one of the two ways localOnly can become
        // true.
        var lastResultLocalOnly = false;

        // Stats is parsed a second time, now for timestamps. If the first pass threw, reachable is
        // already false and this block is skipped.
        if (reachable && !string.IsNullOrWhiteSpace(statsJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(statsJson);
                var root = doc.RootElement;
                TakeLastIndexed(root);
                if (root.TryGetProperty("workspaces", out var workspaces)
                    && workspaces.ValueKind == JsonValueKind.Array)
                {
                    foreach (var workspace in workspaces.EnumerateArray())
                    {
                        if (workspace.TryGetProperty("result", out var result)
                            && result.ValueKind == JsonValueKind.Object)
                        {
                            TakeLastIndexed(result);
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // Timestamps stay empty when stats cannot be parsed.
            }
        }

        // Every sync field is optional, and each keeps its null or false default when missing or
        // of another JSON type.
        if (reachable && !string.IsNullOrWhiteSpace(syncJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(syncJson);
                var root = doc.RootElement;

                if (root.TryGetProperty("running", out var runningElement))
                {
                    // Only the JSON literal true counts as running; false, null or the string
                    // "true" leave it false.
                    running = runningElement.ValueKind == JsonValueKind.True;
                }

                if (root.TryGetProperty("last_success_at", out var successElement)
                    && successElement.ValueKind == JsonValueKind.String)
                {
                    lastSuccess = successElement.GetString();
                }

                if (root.TryGetProperty("last_started_at", out var startedElement)
                    && startedElement.ValueKind == JsonValueKind.String)
                {
                    lastStarted = startedElement.GetString();
                }

                if (root.TryGetProperty("last_error", out var errorElement)
                    && errorElement.ValueKind == JsonValueKind.String)
                {
                    lastError = errorElement.GetString();
                }

                // A last result whose index leg finished without a recorded
                // error marks the sync as local-only.
                if (root.TryGetProperty("last_result", out var lastResult)
                    && lastResult.ValueKind == JsonValueKind.Object
                    && lastResult.TryGetProperty("index", out var index)
                    && index.ValueKind == JsonValueKind.Object)
                {
                    // An index object with no error member, or with error set to null, yields
                    // true; any other error value, even an empty string, yields false.
                    lastResultLocalOnly = !index.TryGetProperty("error", out var erroredLeg)
                        || erroredLeg.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined;
                }
            }
            catch (JsonException)
            {
                // Tone stays reachable here, so a malformed sync document shows as Error rather
                // than Offline.
                lastError = "Unexpected sync status";
            }
        }

        var tone = Tone(reachable, running, lastError);
        // localOnly needs an absent shared success time plus either a clean index leg in the last
        // result or any non-blank stats text. The stats test checks only that text was supplied,
        // not that it parsed.
        var localOnly = string.IsNullOrWhiteSpace(lastSuccess)
            && (lastResultLocalOnly || !string.IsNullOrWhiteSpace(statsJson));
        var errorText = string.IsNullOrWhiteSpace(lastError) ? "" : lastError;
        // 401 means "no usable Rallano session", not "remote Memory is broken."
        if (errorText.Contains("401 Unauthorized", StringComparison.OrdinalIgnoreCase))
        {
            errorText = "Remote sync needs sign-in";
        }

        // LastLocalIndex prefers sync's last_started_at over the stats' last_indexed_at, and both
        // labels pass through SyncedLabel, so absent values read "never". CanSync is false only
        // while a sync is running, and HasLocalData needs at least one positive count, fallback
        // counts included.
        return new MemoryIndexSnapshot
        {
            Tone = tone,
            LastLocalIndex = SyncedLabel(lastStarted ?? lastIndexed),
            LastSharedIndex = SyncedLabel(lastSuccess),
            LocalOnly = localOnly,
            Counts = CountsLine(counts),
            HasLocalData = counts.Values.Any(value => value > 0),
            Detail = errorText,
            CanSync = tone != MemoryIndexTone.Working,
        };
    }
}

/// <summary>
/// Immutable result of Parse; both timestamp labels default to "never", so a default instance reads
/// as never synced.
/// </summary>
internal sealed class MemoryIndexSnapshot
{
    public MemoryIndexTone Tone { get; init; }
    public string LastLocalIndex { get; init; } = "never";
    public string LastSharedIndex { get; init; } = "never";
    /// <summary>
    /// Shows the local label when the index is local-only, otherwise the shared label.
    /// </summary>
    public string LastSynced => LocalOnly ? LastLocalIndex : LastSharedIndex;
    public bool LocalOnly { get; init; }
    public string Counts { get; init; } = "";
    public bool HasLocalData { get; init; }
    public string Detail { get; init; } = "";
    public bool CanSync { get; init; }
}

/// <summary>
/// Declaration order matches the order in which Tone checks its cases.
/// </summary>
internal enum MemoryIndexTone { Offline, Working, Error, Online }
