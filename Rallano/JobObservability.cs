/*
 * Reads job telemetry from JSON into two flat views, JobMetricView for per-job totals and
 * JobEventView for single events. It then turns a metric view into display text: card lines,
 * efficiency ratios and the token block of an exported log. Parsing never fails on a wrong-typed
 * or missing field. Counts fall back to 0 and strings to "", while token and line figures become
 * null. A null figure is printed as unknown, never as zero. JobObservability reads only
 * JobMetricView, and Compact is the shared number formatter used by the card and efficiency text.
 */
namespace Rallano;

using System.Text.Json;

/// <summary>
/// Each field is read from one telemetry object on its own, so a single malformed field leaves the
/// others intact.
/// </summary>
internal sealed class JobMetricView
{
    public bool HasTelemetry { get; init; }
    public bool TokensPartial { get; init; }
    public int Turns { get; init; }
    public int FileReads { get; init; }
    public int UniqueFilesRead { get; init; }
    public int FileEdits { get; init; }
    public int FilesChanged { get; init; }
    public int RepeatedReads { get; init; }
    public int FailedTools { get; init; }
    public int Denials { get; init; }
    public int MemoryAccess { get; init; }
    public int MemoryQueries { get; init; }
    public int MemoryObjectsRead { get; init; }
    public int MemoryRelationships { get; init; }
    public int MemoryObjectsWritten { get; init; }
    public int MemoryFailures { get; init; }
    public int WorkspaceQueries { get; init; }
    public int WorkspaceFilesMatched { get; init; }
    public int WorkspaceFilesOpened { get; init; }
    public int KnowledgeAccess { get; init; }
    public int BrokerCalls { get; init; }
    public int McpCalls { get; init; }
    public int ShellCalls { get; init; }
    public int SubAgents { get; init; }
    /// <summary>
    /// Holds only tools with a positive call count, keyed case-sensitively by the ordinal comparer
    /// built in ToolsOf.
    /// </summary>
    public IReadOnlyDictionary<string, int> Tools { get; init; } = new Dictionary<string, int>();
    public long? InputTokens { get; init; }
    public long? OutputTokens { get; init; }
    public long? CachedTokens { get; init; }
    public long? ReasoningTokens { get; init; }
    public long? TotalTokens { get; init; }
    public long? LinesRead { get; init; }
    public long? LinesAdded { get; init; }
    public long? LinesRemoved { get; init; }

    // An interrupted telemetry batch does not inherit complete-trace tokens.
    public bool ShowsTokens => HasTelemetry && TotalTokens is not null && !TokensPartial;

    /// <summary>
    /// A non-object input yields a default view with HasTelemetry false. CardLines and Efficiency
    /// then return empty results, and TokenBlock prints "Not reported" for every count.
    /// </summary>
    public static JobMetricView Parse(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return new JobMetricView();
        return new JobMetricView
        {
            HasTelemetry = Bool(item, "hasTelemetry"),
            TokensPartial = Bool(item, "tokensPartial"),
            Turns = Int(item, "turns"),
            FileReads = Int(item, "fileReads"),
            UniqueFilesRead = Int(item, "uniqueFilesRead"),
            FileEdits = Int(item, "fileEdits"),
            FilesChanged = Int(item, "filesChanged"),
            RepeatedReads = Int(item, "repeatedReads"),
            FailedTools = Int(item, "failedTools"),
            Denials = Int(item, "denials"),
            MemoryAccess = Int(item, "memoryAccess"),
            MemoryQueries = Int(item, "memoryQueries"),
            MemoryObjectsRead = Int(item, "memoryObjectsRead"),
            MemoryRelationships = Int(item, "memoryRelationships"),
            MemoryObjectsWritten = Int(item, "memoryObjectsWritten"),
            MemoryFailures = Int(item, "memoryFailures"),
            WorkspaceQueries = Int(item, "workspaceQueries"),
            WorkspaceFilesMatched = Int(item, "workspaceFilesMatched"),
            WorkspaceFilesOpened = Int(item, "workspaceFilesOpened"),
            KnowledgeAccess = Int(item, "knowledgeAccess"),
            BrokerCalls = Int(item, "brokerCalls"),
            McpCalls = Int(item, "mcpCalls"),
            ShellCalls = Int(item, "shellCalls"),
            SubAgents = Int(item, "subAgents"),
            InputTokens = Long(item, "inputTokens"),
            OutputTokens = Long(item, "outputTokens"),
            CachedTokens = Long(item, "cachedTokens"),
            ReasoningTokens = Long(item, "reasoningTokens"),
            TotalTokens = Long(item, "totalTokens"),
            LinesRead = Long(item, "linesRead"),
            LinesAdded = Long(item, "linesAdded"),
            LinesRemoved = Long(item, "linesRemoved"),
            Tools = ToolsOf(item)
        };
    }

    // Per-tool call counts from the telemetry batch. Batches without a
    // "tools" object render none.
    private static Dictionary<string, int> ToolsOf(JsonElement item)
    {
        // Starting from an empty dictionary means an absent or non-object "tools" value still
        // returns a usable, empty map.
        var tools = new Dictionary<string, int>(StringComparer.Ordinal);
        if (!item.TryGetProperty("tools", out var toolsElement)
            || toolsElement.ValueKind != JsonValueKind.Object) return tools;
        // A repeated name overwrites the earlier entry. Zero, negative, fractional and
        // out-of-range counts are dropped, e.g. {"read":3,"edit":0,"grep":1.5} keeps only read=3.
        foreach (var property in toolsElement.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var count) && count > 0)
                tools[property.Name] = count;
        }

        return tools;
    }

    /// <summary>
    /// Only the JSON literal true counts; the string "true", a number or an absent key all read as
    /// false.
    /// </summary>
    private static bool Bool(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Absent, non-numeric, fractional or beyond-Int32 values become 0, e.g. 3000000000 gives 0
    /// rather than an overflow.
    /// </summary>
    private static int Int(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : 0;

    /// <summary>
    /// Uses the same tests against Int64, but failure gives null instead of 0 so renderers can show
    /// the figure as unknown.
    /// </summary>
    private static long? Long(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;
}

/// <summary>
/// One timeline event. Text fields default to "" and optional numbers to null, so callers can test
/// for absence without null checks on strings.
/// </summary>
internal sealed class JobEventView
{
    public long At { get; init; }
    public string Category { get; init; } = "";
    public string Action { get; init; } = "";
    public string Status { get; init; } = "";
    public string Path { get; init; } = "";
    public int LineStart { get; init; }
    public string Summary { get; init; } = "";
    public string Tool { get; init; } = "";
    public long? DurationMs { get; init; }
    public string MemoryOperation { get; init; } = "";
    public string MemoryObjectId { get; init; } = "";
    public string MemoryObjectType { get; init; } = "";
    public string MemoryQuery { get; init; } = "";
    public long? MemoryResultCount { get; init; }
    public long? MemoryTokens { get; init; }
    public string MemoryRelationship { get; init; } = "";
    public string MemoryFailure { get; init; } = "";
    public string WorkspaceOperation { get; init; } = "";
    public string WorkspaceQuery { get; init; } = "";
    public long? WorkspaceResultCount { get; init; }

    /// <summary>
    /// At and LineStart fall back to 0 when missing or not integral. Text fields accept only JSON
    /// strings, so a numeric "path" becomes "".
    /// </summary>
    public static JobEventView Parse(JsonElement item) => new()
    {
        Category = Text(item, "category"),
        Action = Text(item, "action"),
        Status = Text(item, "status"),
        Path = Text(item, "path"),
        Summary = Text(item, "summary"),
        At = item.TryGetProperty("at", out var at) && at.ValueKind == JsonValueKind.Number && at.TryGetInt64(out var value) ? value : 0,
        LineStart = item.TryGetProperty("lineStart", out var line) && line.ValueKind == JsonValueKind.Number && line.TryGetInt32(out var lineValue) ? lineValue : 0,
        Tool = Text(item, "tool"),
        DurationMs = Long(item, "durationMs"),
        MemoryOperation = Text(item, "memoryOperation"),
        MemoryObjectId = Text(item, "memoryObjectId"),
        MemoryObjectType = Text(item, "memoryObjectType"),
        MemoryQuery = Text(item, "memoryQuery"),
        MemoryResultCount = Long(item, "memoryResultCount"),
        MemoryTokens = Long(item, "memoryTokens"),
        MemoryRelationship = Text(item, "memoryRelationship"),
        MemoryFailure = Text(item, "memoryFailure"),
        WorkspaceOperation = Text(item, "workspaceOperation"),
        WorkspaceQuery = Text(item, "workspaceQuery"),
        WorkspaceResultCount = Long(item, "workspaceResultCount"),
    };

    /// <summary>
    /// GetString can only be null for a JSON null, which the String kind check already excludes, so
    /// the coalesce is a guard.
    /// </summary>
    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";

    private static long? Long(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;
}

/// <summary>
/// Every method except Compact checks HasTelemetry first, so a view parsed from a non-object never
/// produces numbers.
/// </summary>
internal static class JobObservability
{
    /// <summary>
    /// Builds at most two lines: volume (turns, tokens) and file work (reads, edits, files changed,
    /// sub-agents). Zero counts are skipped, and an empty group adds no line. Example: Turns=1,
    /// TotalTokens=12345, FileEdits=2 gives "1 turn · 12.3k provider tokens" and "2 edits".
    /// </summary>
    public static IReadOnlyList<string> CardLines(JobMetricView metrics, bool complete = true)
    {
        if (!metrics.HasTelemetry) return Array.Empty<string>();
        var lines = new List<string>();
        var volume = new List<string>();
        if (metrics.Turns > 0) volume.Add(metrics.Turns == 1 ? "1 turn" : $"{metrics.Turns} turns");
        // ShowsTokens already hides a partial batch's total; complete=false keeps the total
        // visible and only appends the partial label.
        if (metrics.ShowsTokens)
            volume.Add(Compact(metrics.TotalTokens!.Value) + (complete ? " provider tokens" : " provider tokens · partial"));
        if (volume.Count > 0) lines.Add(string.Join(" · ", volume));

        var fileWork = new List<string>();
        if (metrics.FileReads > 0) fileWork.Add(metrics.FileReads == 1 ? "1 read" : $"{metrics.FileReads} reads");
        if (metrics.FileEdits > 0) fileWork.Add(metrics.FileEdits == 1 ? "1 edit" : $"{metrics.FileEdits} edits");
        if (metrics.FilesChanged > 0) fileWork.Add(metrics.FilesChanged == 1 ? "1 file changed" : $"{metrics.FilesChanged} files changed");
        if (metrics.SubAgents > 0) fileWork.Add(metrics.SubAgents == 1 ? "1 sub-agent" : $"{metrics.SubAgents} sub-agents");
        if (fileWork.Count > 0) lines.Add(string.Join(" · ", fileWork));
        return lines;
    }

    // Efficiency displays complete measurements only. Missing tokens or
    // lines are unknown; they must never read as an implemented zero.
    public static string Efficiency(JobMetricView metrics, bool complete = true)
    {
        if (!metrics.HasTelemetry) return "";
        var lines = new List<string>();
        // Each ratio divides as integers before compacting, e.g. 10,000 tokens over 3 turns gives
        // 3333, shown as "3.3k". The Turns and FileEdits guards rule out division by zero.
        if (complete && metrics.ShowsTokens && metrics.Turns > 0)
            lines.Add("Provider total / turn  " + Compact(metrics.TotalTokens!.Value / metrics.Turns));
        if (complete && metrics.ShowsTokens && metrics.FileEdits > 0)
            lines.Add("Provider total / edit operation  " + Compact(metrics.TotalTokens!.Value / metrics.FileEdits));
        // Both counts must be present with 0 ≤ cached ≤ input, so the difference is never
        // negative. Example: input 5000, cached 2000 and 2 edits gives 1500, shown as "1.5k".
        if (complete && metrics.InputTokens is { } input && metrics.CachedTokens is { } cached
                      && cached >= 0 && cached <= input && metrics.FileEdits > 0)
            lines.Add("Uncached input / edit operation  " + Compact((input - cached) / metrics.FileEdits));
        // These count-only lines need no token data, so they still appear when complete is false.
        if (metrics.FileReads > 0 && metrics.FileEdits > 0)
            lines.Add($"Read : write  {metrics.FileReads} : {metrics.FileEdits}");
        if (metrics.RepeatedReads > 0) lines.Add($"Repeated file reads  {metrics.RepeatedReads}");
        if (metrics.FailedTools > 0) lines.Add($"Failed tool calls  {metrics.FailedTools}");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Token lines of an exported log. An unknown count reads "Not reported", never 0, and a total
    /// from a partial batch or an unfinished job is labelled partial.
    /// </summary>
    public static string TokenBlock(JobMetricView metrics, bool complete, int providerUsageSamples)
    {
        // "N0" follows the current culture's group separator, e.g. 12345 prints "12,345" under
        // en-US. Without telemetry, every count reads "Not reported" even if the view holds
        // numbers.
        string Count(long? value) => metrics.HasTelemetry && value is long number ? number.ToString("N0") : "Not reported";
        // A job is treated as partial either when the caller passes complete false or when the
        // batch itself was interrupted.
        var partial = !complete || metrics.TokensPartial;
        // The "(partial)" suffix is added only when a total is actually printed, so "Not reported"
        // never carries it.
        return string.Join("\n",
            "Provider total tokens: " + Count(metrics.TotalTokens) + (partial && metrics.HasTelemetry && metrics.TotalTokens is not null ? " (partial)" : ""),
            "Input tokens: " + Count(metrics.InputTokens),
            "Output tokens: " + Count(metrics.OutputTokens),
            "Cached input tokens: " + Count(metrics.CachedTokens),
            "Reasoning tokens: " + Count(metrics.ReasoningTokens),
            $"Provider usage samples: {providerUsageSamples:N0}");
    }

    /// <summary>
    /// Below 1,000 the value is printed exactly. Below 10,000 one decimal is always kept (1234 →
    /// "1.2k", 1000 → "1.0k"). Below a million a trailing zero is dropped (12345 → "12.3k", 12000 →
    /// "12k"). Anything larger is shown in millions (1,234,567 → "1.2m"). The sign is handled
    /// separately, so -1500 gives "-1.5k".
    /// </summary>
    public static string Compact(long value)
    {
        var sign = value < 0 ? "-" : "";
        var amount = Math.Abs(value);
        if (amount < 1_000) return sign + amount;
        if (amount < 1_000_000) return sign + (amount / 1_000.0).ToString(amount < 10_000 ? "0.0" : "0.#") + "k";
        return sign + (amount / 1_000_000.0).ToString("0.0") + "m";
    }
}
