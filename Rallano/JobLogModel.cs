/*
 * Turns a snapshot of one job's retained log into plain text for copying: a header, a metrics
 * block and a chronological timeline, joined with "\n". Timestamps are Unix seconds, and a value
 * of 0 or less means not reported. The snapshot's completeness flags decide whether the metrics
 * and the timeline are labeled as partial. Redact replaces the whole title, or the whole text of a
 * timeline entry, when it mentions a secret-like keyword.
 */
namespace Rallano;

/// <summary>UI-owned point-in-time copy of one retained job log.</summary>
sealed class JobLogSnapshot
{
    public string JobId { get; init; } = "";
    public string ProviderId { get; init; } = "";
    public string ProviderSessionId { get; init; } = "";
    public string Model { get; init; } = "";
    public string State { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>
    /// StartedAt and CompletedAt are Unix seconds, and 0 means not reported or not completed.
    /// </summary>
    public long StartedAt { get; init; }
    public long CompletedAt { get; init; }
    public JobMetricView Metrics { get; init; } = new();
    public IReadOnlyList<JobEventView> Events { get; init; } = Array.Empty<JobEventView>();
    public bool MetricsComplete { get; init; }
    public bool RetainedLogPartial { get; init; }
    /// <summary>
    /// Passed unchanged to JobObservability.TokenBlock together with Metrics and MetricsComplete.
    /// </summary>
    public int ProviderUsageSamples { get; init; }
}

/// <summary>
/// Partial results are labeled instead of being presented as complete metered usage.
/// </summary>
static class JobLogFormatter
{
    public static string Format(JobLogSnapshot job)
    {
        // A job that has not finished is timed up to now. With StartedAt 100, CompletedAt 0 and
        // now 190, the duration reads 00:01:30. Math.Max keeps a backwards clock from producing a
        // negative span.
        var completed = job.CompletedAt > 0
            ? job.CompletedAt
            : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var lines = new List<string>
        {
            "Rallano Job Log",
            "Title: " + Redact(job.Title),
            "Job ID: " + job.JobId,
            "Provider: " + job.ProviderId,
            "Model: " + (string.IsNullOrWhiteSpace(job.Model) ? "Not reported" : job.Model),
            "Provider session: " + (string.IsNullOrWhiteSpace(job.ProviderSessionId) ? "Not reported" : job.ProviderSessionId),
            "Status: " + job.State,
            "Started: " + (job.StartedAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(job.StartedAt).ToString("O") : "Not reported"),
            "Completed: " + (job.CompletedAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(job.CompletedAt).ToString("O") : "Not completed"),
            "Wall-clock duration: " + (
                job.StartedAt > 0
                    ? TimeSpan.FromSeconds(Math.Max(0, completed - job.StartedAt)).ToString("c")
                    : "Not reported"),
            "Telemetry coverage: " + (job.MetricsComplete ? "Complete for supported measurements" : "Partial or legacy"),
            $"Retained log: {job.Events.Count:N0} entries" + (
                job.RetainedLogPartial
                    ? " (partial; earlier entries were not retained or retention is unknown)"
                    : " (complete)"),
            "",
            "Metrics",
            JobObservability.TokenBlock(job.Metrics, job.MetricsComplete, job.ProviderUsageSamples),
            $"Observed file opens: {job.Metrics.UniqueFilesRead + job.Metrics.WorkspaceFilesOpened:N0}" + (
                job.Metrics.ShellCalls > 0 || !job.MetricsComplete ? " (partial coverage)" : ""),
            $"Edit operations: {job.Metrics.FileEdits:N0}",
            $"Unique files changed: {job.Metrics.FilesChanged:N0}",
            $"Tool operations: {job.Metrics.Tools.Values.Sum():N0}",
            $"Failed operations: {job.Metrics.FailedTools:N0}",
            $"Memory queries: {job.Metrics.MemoryQueries:N0}",
            $"Memory objects read: {job.Metrics.MemoryObjectsRead:N0}",
            $"Memory relationships: {job.Metrics.MemoryRelationships:N0}",
            $"Memory objects written: {job.Metrics.MemoryObjectsWritten:N0}",
            "",
            "Timeline (chronological; retained entries only)"
        };

        // OrderBy is stable, so entries with equal timestamps keep their retained order, and
        // entries with no timestamp sort first.
        foreach (var item in job.Events.OrderBy(item => item.At))
        {
            var timestamp = item.At > 0
                ? DateTimeOffset.FromUnixTimeSeconds(item.At).ToString("O")
                : "timestamp-not-reported";
            // The summary is preferred over the action name. The path is appended unless the text
            // already contains it, so Action "read" with Path "src/a.cs" becomes "read |
            // src/a.cs".
            var text = string.IsNullOrWhiteSpace(item.Summary) ? item.Action : item.Summary;
            if (!string.IsNullOrWhiteSpace(item.Path) && !text.Contains(item.Path, StringComparison.OrdinalIgnoreCase))
            {
                text += " | " + item.Path;
            }
            // Redaction runs after the path is appended, so a path containing a keyword hides the
            // whole entry. The status, category and action columns are not redacted.
            lines.Add($"{timestamp} | {item.Status} | {item.Category}/{item.Action} | {Redact(text)}");
        }
        if (job.RetainedLogPartial)
        {
            lines.Add("[Rallano note: this copied log is partial; unavailable earlier entries were not reconstructed.]");
        }
        return string.Join("\n", lines);
    }

    internal static string Redact(string value)
    {
        // The keyword match is a lowercase substring test, and a hit replaces the entire value
        // rather than only the matching part.
        var lower = value.ToLowerInvariant();
        if (lower.Contains("password") || lower.Contains("secret") ||
            lower.Contains("api_key") || lower.Contains("api key") ||
            lower.Contains("access_token") || lower.Contains("private key"))
        {
            return "[redacted]";
        }
        return value;
    }
}
