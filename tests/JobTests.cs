/*
 * Checks how job telemetry is parsed and turned into text. JSON goes into metric and event views,
 * and then into card lines, efficiency ratios, the token block, the full job log, the memory
 * context block and the memory writeback payload. Each test writes its JSON as a raw string,
 * parses it through M or E and passes the view to a statically imported formatter. It then
 * compares the exact output. Any change to wording, separators or number formatting in those
 * formatters must be made here too.
 */
using System.Text.Json;
using static Rallano.JobMemoryObservability;
using static Rallano.JobMemoryWriteback;
using static Rallano.JobObservability;

namespace Rallano.Tests;

public class JobTests
{
    /// <summary>
    /// Both helpers take JSON text and parse its root element, so each case can be written inline
    /// as a raw string literal.
    /// </summary>
    static JobMetricView M(string json) => JobMetricView.Parse(JsonDocument.Parse(json).RootElement);
    static JobEventView E(string json) => JobEventView.Parse(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void TelemetryParseIsLenient()
    {
        // Wrong-typed values fall back instead of failing. A numeric tokensPartial reads as false,
        // a fractional turns count reads as 0 and a fractional inputTokens reads as null. Of the
        // three tools, Zero with count 0 and Frac with 1.5 are dropped, which leaves a tool count
        // of 1.
        var m = M("""{"hasTelemetry":true,"tokensPartial":1,"turns":2.5,"fileReads":3,"totalTokens":12,"inputTokens":1.5,"tools":{"Read":2,"Zero":0,"Frac":1.5}}""");
        Assert.Equal((true, false, 0, 3, 12L, (long?)null, 1), (m.HasTelemetry, m.TokensPartial, m.Turns, m.FileReads, m.TotalTokens, m.InputTokens, m.Tools.Count));
        // A root that is not an object gives an empty view with telemetry off.
        Assert.False(M("[1]").HasTelemetry);
        // Nulls and numbers written as strings become 0 for int fields and null for nullable
        // longs. A tool with a null count is skipped, so only Edit remains.
        var n = M("""{"hasTelemetry":true,"turns":null,"fileReads":"3","totalTokens":null,"inputTokens":"5","tools":{"Read":null,"Edit":2}}""");
        Assert.Equal((0, 0, (long?)null, (long?)null, "Edit"), (n.Turns, n.FileReads, n.TotalTokens, n.InputTokens, n.Tools.Keys.Single()));
        // A numeric action becomes an empty string, and a missing at becomes 0.
        var e = E("""{"category":"file","action":7,"durationMs":12}""");
        Assert.Equal(("file", "", 0L, (long?)12, (long?)null), (e.Category, e.Action, e.At, e.DurationMs, e.MemoryResultCount));
        var ne = E("""{"at":null,"lineStart":"4","durationMs":null,"memoryResultCount":"2"}""");
        Assert.Equal((0L, 0, (long?)null, (long?)null), (ne.At, ne.LineStart, ne.DurationMs, ne.MemoryResultCount));
    }

    [Fact]
    public void CardLinesAndEfficiencyShowOnlyCompleteMeasurements()
    {
        // Worked numbers. 12345 total over 1 turn is 12.3k. Over 3 edits it is 4115, shown as
        // 4.1k. Uncached input is (10000 − 4000) / 3 = 2000, shown as 2.0k. With complete set to
        // false, the card's token line ends in "partial", and a count of 1 takes the singular
        // "turn".
        var m = M("""{"hasTelemetry":true,"turns":1,"totalTokens":12345,"inputTokens":10000,"cachedTokens":4000,"fileReads":6,"fileEdits":3,"filesChanged":1,"subAgents":2,"failedTools":1}""");
        Assert.Equal(new[] { "1 turn · 12.3k provider tokens · partial", "6 reads · 3 edits · 1 file changed · 2 sub-agents" }, CardLines(m, complete: false));
        Assert.Equal("Provider total / turn  12.3k\nProvider total / edit operation  4.1k\nUncached input / edit operation  2.0k\nRead : write  6 : 3\nFailed tool calls  1", Efficiency(m));
        // Without complete measurements the token ratios are dropped, but read:write and failed
        // calls remain.
        Assert.Equal("Read : write  6 : 3\nFailed tool calls  1", Efficiency(m, complete: false));
        // When tokensPartial is true the token line and the token ratios disappear. With no reads
        // or failures, Efficiency then has nothing left and returns an empty string. Zero counts
        // such as reads are left out of the card.
        var partial = M("""{"hasTelemetry":true,"turns":2,"totalTokens":5,"tokensPartial":true,"inputTokens":1,"cachedTokens":2,"fileEdits":1}""");
        Assert.Equal(("2 turns|1 edit", ""), (string.Join("|", CardLines(partial)), Efficiency(partial)));
        Assert.Empty(CardLines(M("""{"turns":3}""")));
        // Compact leaves 999 as is, gives 1.0k for 1000, 12k for 12000 and 2.5m for 2.5 million.
        Assert.Equal("999|1.0k|12k|2.5m", string.Join("|", new long[] { 999, 1000, 12000, 2_500_000 }.Select(Compact)));
    }

    [Fact]
    public void TokenBlockNeverShowsUnknownAsZeroAndLabelsPartialTotals()
    {
        // A reported zero input shows as 0, and absent fields show as "Not reported". A partial
        // total gets the "(partial)" suffix, and the sample count gets a thousands separator.
        Assert.Equal("Provider total tokens: 5 (partial)\nInput tokens: 0\nOutput tokens: Not reported\nCached input tokens: Not reported\nReasoning tokens: Not reported\nProvider usage samples: 1,200",
            TokenBlock(M("""{"hasTelemetry":true,"totalTokens":5,"inputTokens":0,"tokensPartial":true}"""), true, 1200));
        // Without hasTelemetry, every token line is "Not reported", even when the JSON carries
        // values.
        Assert.StartsWith("Provider total tokens: Not reported\nInput tokens: Not reported\n", TokenBlock(M("""{"totalTokens":5,"inputTokens":1}"""), false, 0));
    }

    [Fact]
    public void LogFormatWritesHeaderMetricsAndSortedRedactedTimeline()
    {
        // The events are out of order and one has no timestamp. The title and the failed event's
        // summary come out as [redacted], while "Edited a.cs" is printed as given. File opens are
        // 2 unique reads + 1 workspace open = 3. Tool operations are Read 2 + Edit 4 = 6. The 65
        // seconds between start and completion give 00:01:05.
        var job = new JobLogSnapshot
        {
            JobId = "j1", ProviderId = "codex", Model = "m-1", State = "succeeded", Title = "Rotate API key",
            StartedAt = 1_700_000_000, CompletedAt = 1_700_000_065, MetricsComplete = true, ProviderUsageSamples = 2,
            Metrics = M("""{"hasTelemetry":true,"totalTokens":1000,"uniqueFilesRead":2,"workspaceFilesOpened":1,"fileEdits":4,"filesChanged":2,"failedTools":1,"memoryQueries":3,"tools":{"Read":2,"Edit":4}}"""),
            Events = [E("""{"at":1700000060,"status":"ok","category":"file","action":"edit","summary":"Edited a.cs","path":"A.CS"}"""),
                      E("""{"at":1700000010,"status":"ok","category":"shell","action":"run","path":"b.txt"}"""),
                      E("""{"status":"failed","category":"tool","action":"call","summary":"reset password for bob"}""")]
        };
        // The timeline sorts the entry without a timestamp first as timestamp-not-reported. The
        // shell event has no summary, so its line shows its action and then its path.
        Assert.Equal("""
Rallano Job Log
Title: [redacted]
Job ID: j1
Provider: codex
Model: m-1
Provider session: Not reported
Status: succeeded
Started: 2023-11-14T22:13:20.0000000+00:00
Completed: 2023-11-14T22:14:25.0000000+00:00
Wall-clock duration: 00:01:05
Telemetry coverage: Complete for supported measurements
Retained log: 3 entries (complete)

Metrics
Provider total tokens: 1,000
Input tokens: Not reported
Output tokens: Not reported
Cached input tokens: Not reported
Reasoning tokens: Not reported
Provider usage samples: 2
Observed file opens: 3
Edit operations: 4
Unique files changed: 2
Tool operations: 6
Failed operations: 1
Memory queries: 3
Memory objects read: 0
Memory relationships: 0
Memory objects written: 0

Timeline (chronological; retained entries only)
timestamp-not-reported | failed | tool/call | [redacted]
2023-11-14T22:13:30.0000000+00:00 | ok | shell/run | run | b.txt
2023-11-14T22:14:20.0000000+00:00 | ok | file/edit | Edited a.cs
""", JobLogFormatter.Format(job));
    }

    [Fact]
    public void LogFormatLabelsRunningJobAndPartialLog()
    {
        // A missing CompletedAt gives "Not completed", and the duration runs against the current
        // clock. The check stops at "00:01:3" so that up to nine seconds may pass between
        // StartedAt and formatting. Without MetricsComplete, the total and the file opens are
        // labelled partial.
        var text = JobLogFormatter.Format(new JobLogSnapshot
        {
            StartedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 90, RetainedLogPartial = true,
            Metrics = M("""{"hasTelemetry":true,"totalTokens":5,"shellCalls":1}""")
        });
        Assert.Contains("\nCompleted: Not completed\nWall-clock duration: 00:01:3", text);
        Assert.Contains("\nRetained log: 0 entries (partial; earlier entries were not retained or retention is unknown)\n", text);
        Assert.Contains("\nProvider total tokens: 5 (partial)\n", text);
        Assert.Contains("\nObserved file opens: 0 (partial coverage)\n", text);
        Assert.EndsWith("\n[Rallano note: this copied log is partial; unavailable earlier entries were not reconstructed.]", text);
    }

    [Fact]
    public void MemoryContextBlockLabelsOnlyAvailableMeasurements()
    {
        // C builds a view with four items, some with repeated or blank ids, which count as 2
        // injected objects. EstimatedTokens 1500 shows as 1.5k.
        JobMemoryContextView C(string status) => new() { Status = status, EstimatedTokens = 1500, Items = [new() { Id = "a" }, new() { Id = "a" }, new() { Id = "A" }, new() { Id = " " }] };
        Assert.StartsWith("Provider total  12k · partial\nProvider cached input  2.0k\nMemory context (est.)  1.5k\nInjected objects  2\nObserved file opens  1 · partial coverage\nFiles changed  0\n",
            ContextBlock(M("""{"hasTelemetry":true,"totalTokens":12000,"cachedTokens":2000,"workspaceFilesOpened":1}"""), C("supplied"), 0, false));
        // With status "empty" the memory context line reads 0 with no "(est.)" label. The
        // files-changed argument is printed as given.
        Assert.Contains("\nMemory context  0\nInjected objects  2\nObserved file opens  Not reported\nFiles changed  2\n", ContextBlock(new(), C("empty"), 2, true));
        // With status "pending", the memory fields read "Not recorded" instead of numbers.
        Assert.StartsWith("Provider total  Not reported\nProvider cached input  Not recorded\nMemory context  Not recorded\nInjected objects  Not recorded\nObserved file opens  Not reported\nFiles changed  Not recorded\n",
            ContextBlock(new(), C("pending"), 0, true));
    }

    [Fact]
    public void WritebackPayloadSummarisesOnlySafeSucceededJobs()
    {
        // Job builds a row with one succeeded tool event for each name given.
        JobRow Job(string state, string title, params string[] tools) =>
            new() { JobId = "j1", ProjectId = "app", Title = title, State = state, Events = tools.Select(t => E($$"""{"tool":"{{t}}","status":"succeeded"}""")).ToList() };
        // "Succeeded" in any case is accepted and written lowercase in source. The duplicate Test
        // collapses, Lint is left out, and the validated tools are listed as Build then Test.
        Assert.True(TryCreatePayload(Job("Succeeded", "Add cache", "Test", "Build", "Test", "Lint"), out var payload));
        var r = JsonDocument.Parse(payload).RootElement;
        Assert.Equal("""app|job_summary|Add cache|Completed successfully. Validated with Build and Test.|{"job_id":"j1","status":"succeeded","validated_tools":["Build","Test"]}""",
            string.Join("|", new[] { "project", "kind", "title", "summary", "source" }.Select(k => r.GetProperty(k).GetString())));
        Assert.False(TryCreatePayload(Job("failed", "t"), out payload));
        // A title that assigns to SECRET is refused, and the out payload is set to an empty
        // string.
        Assert.False(TryCreatePayload(Job("succeeded", "set SECRET=x"), out payload));
        Assert.Equal("", payload);
    }
}
