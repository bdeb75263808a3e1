/*
 * Builds the plain-text context panel for one job from its metrics and the memory context supplied
 * to it, with one label and value per line joined with "\n". A line shows a number only when the
 * matching data was recorded, and otherwise shows a not-reported or not-recorded label. Four
 * context sources are always listed as not separately reported.
 */
namespace Rallano;

static class JobMemoryObservability
{
    /// <summary>
    /// Labels only measurements actually available. Workspace Knowledge and broker
    /// context are not separately observable in the current contract.
    /// </summary>
    public static string ContextBlock(
        JobMetricView metrics, JobMemoryContextView memory, int uniqueFilesChanged, bool complete)
    {
        // The null-forgiving access assumes TotalTokens has a value whenever ShowsTokens is true.
        // For memory, status "supplied" shows the estimated tokens, while "empty", "unavailable"
        // and "not_used" show 0. Any other status, including "", reads "Not recorded".
        var lines = new List<string>
        {
            "Provider total  " + (metrics.ShowsTokens
                ? JobObservability.Compact(metrics.TotalTokens!.Value) + (complete ? "" : " · partial")
                : "Not reported"),
            "Provider cached input  " + (metrics.CachedTokens is long cached
                ? JobObservability.Compact(cached)
                : "Not recorded"),
            memory.Status == "supplied"
                ? "Memory context (est.)  " + JobObservability.Compact(memory.EstimatedTokens)
                : "Memory context  " + (memory.Status is "supplied" or "empty" or "unavailable" or "not_used" ? "0" : "Not recorded"),
            "Injected objects  " + (memory.Status is "supplied" or "empty" or "unavailable" or "not_used"
                ? DistinctMemoryObjects(memory).ToString()
                : "Not recorded"),
            "Observed file opens  " + (metrics.HasTelemetry
                ? (metrics.UniqueFilesRead + metrics.WorkspaceFilesOpened) + (!complete || metrics.ShellCalls > 0 ? " · partial coverage" : "")
                : "Not reported"),
            "Files changed  " + (metrics.HasTelemetry || uniqueFilesChanged > 0
                ? uniqueFilesChanged.ToString()
                : "Not recorded"),
            "Conversation / history  Not separately reported",
            "Project instructions  Not separately reported",
            "Workspace Knowledge  Not separately reported",
            "Broker context  Not separately reported"
        };

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Blank IDs are ignored and duplicates are matched case-sensitively, so the IDs a, a, A and ""
    /// give a count of 2.
    /// </summary>
    public static int DistinctMemoryObjects(JobMemoryContextView memory)
    {
        return memory.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .Select(item => item.Id)
            .Distinct(StringComparer.Ordinal)
            .Count();
    }
}

/// <summary>The memory context supplied to one job.</summary>
internal sealed class JobMemoryContextView
{
    /// <summary>
    /// ContextBlock reads this field and recognizes "supplied", "empty", "unavailable" and
    /// "not_used".
    /// </summary>
    public string Status { get; init; } = "";
    public long EstimatedTokens { get; init; }
    public IReadOnlyList<JobMemoryContextItem> Items { get; init; } = Array.Empty<JobMemoryContextItem>();
}

internal sealed class JobMemoryContextItem
{
    public string Id { get; init; } = "";
}
