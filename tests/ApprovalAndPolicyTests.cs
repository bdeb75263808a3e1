/*
 * Each test here feeds fixed strings or JSON to a pure helper and compares exact results: approval
 * display escaping, approval and broker row parsing, the jev augmentation policy and its minimized
 * payload, preview punctuation repair, scroll clearance and provider refresh timing. The second
 * class reaches the augmentations pane's private static Save and Load through reflection. It runs
 * them against a temporary app-data folder, so each Load reads back what the previous Save wrote.
 * Being in the "AppData" xUnit collection keeps it from running in parallel with other tests that
 * use that folder.
 */
using System.Reflection;
using System.Text.Json;
using static Rallano.AgentAugmentationPolicy;

namespace Rallano.Tests;

public class ApprovalAndPolicyTests
{
    /// <summary>
    /// Lets each Parse call take an inline JSON literal instead of a prebuilt document.
    /// </summary>
    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void EscapeUnsafe_EscapesInvisibleAndBidiCodePoints_KeepsTabLineFeedAndText()
    {
        Assert.Equal("a\tb\nc\\u{D}\\u{7}\\u{7F}\\u{85}\\u{200B}\\u{2028}\\u{202E}\\u{2066}\\u{E0041}é‐",
            ApprovalDisplayText.EscapeUnsafe("a\tb\nc\r\u0007\u007F\u0085\u200B\u2028\u202E\u2066\U000E0041é\u2010"));
        // A null input gives an empty string rather than an exception.
        Assert.Equal("", ApprovalDisplayText.EscapeUnsafe(null!));
    }

    [Fact]
    public void ApprovalRow_Parse_ReadsEntry_AndFallsBackOnWrongKinds()
    {
        // When every field has the expected JSON kind, each one is copied as is, and arguments
        // stays as the raw JSON text.
        var row = ApprovalRow.Parse(Json("""{"approvalId":"a1","jobId":"j","toolName":"push","arguments":"{\"x\":1}","argumentsOmitted":3,"jobScopeAvailable":true,"waiting":true}"""));
        Assert.Equal(("a1", "j", "push", "{\"x\":1}", 3, true, true), (row.ApprovalId, row.JobId, row.ToolName, row.Arguments, row.ArgumentsOmitted, row.JobScopeAvailable, row.Waiting));
        // Wrong kinds give defaults instead of throwing. A numeric approvalId and a null preview
        // become "", 3000000000 overflows Int32 so the count becomes 0, and the string "true" and
        // the number 1 are not read as booleans.
        var odd = ApprovalRow.Parse(Json("""{"approvalId":5,"preview":null,"argumentsOmitted":3000000000,"jobScopeAvailable":"true","waiting":1}"""));
        Assert.Equal(("", "", 0, false, false), (odd.ApprovalId, odd.Preview, odd.ArgumentsOmitted, odd.JobScopeAvailable, odd.Waiting));
        // Only a JSON number counts as a count: the string "2" and a JSON null both yield 0, in
        // both row types.
        Assert.Equal((0, 0), (ApprovalRow.Parse(Json("""{"argumentsOmitted":"2"}""")).ArgumentsOmitted, BrokerOperationRow.Parse(Json("""{"argumentsOmitted":null}""")).ArgumentsOmitted));
    }

    /// <summary>
    /// Shared broker row whose result is the number 7, so the parser's handling of non-string
    /// values can be checked.
    /// </summary>
    const string Operation = """{"operationId":"o1","approvalId":"a1","threadId":"t","capability":"git","connection":"c","actionClass":"write","toolName":"push","preview":"p","arguments":"{}","argumentsOmitted":2,"state":"done","result":7}""";

    [Fact]
    public void BrokerOperationRow_Parse_ReadsStringsAndBlanksNonStrings()
    {
        var row = BrokerOperationRow.Parse(Json(Operation));
        // Every string field is copied, while Result, given as a number, comes back empty.
        Assert.Equal(("o1", "a1", "t", "git", "c", "write", "p", "done", ""),
            (row.OperationId, row.ApprovalId, row.ThreadId, row.Capability, row.Connection, row.ActionClass, row.Preview, row.State, row.Result));
    }

    [Fact]
    public void BrokerOperationRow_Parse_KeepsToolNameAndArguments()
    {
        var row = BrokerOperationRow.Parse(Json(Operation));
        // The integer argumentsOmitted is kept as 2, next to the tool name and the raw arguments
        // text.
        Assert.Equal(("push", "{}", 2), (row.ToolName, row.Arguments, row.ArgumentsOmitted));
    }

    [Fact]
    public void AugmentationPolicy_NormalizesModeModelAndReference()
    {
        // Only the primary provider id is recognised as primary; jev itself is not.
        Assert.True(IsPrimaryProvider("claude-api") && !IsPrimaryProvider("jev"));
        // A known mode is lowercased, and an unknown one such as "route" falls back to "observe".
        Assert.Equal(("assist", "observe"), (NormalizeMode("ASSIST"), NormalizeMode("route")));
        // Model names are lowercased, and an empty one becomes "jev-latest".
        Assert.Equal(("jev-preview", "jev-latest"), (NormalizeModel("Jev-Preview"), NormalizeModel("")));
        // CredentialName trims spaces and a leading @, for example " @ key " gives "key", and null
        // gives "".
        Assert.Equal(("key", ""), (CredentialName(" @ key "), CredentialName(null)));
        // DisplayReference adds exactly one @, and a reference made only of @ and spaces shows as
        // empty.
        Assert.Equal(("@key", ""), (DisplayReference("key"), DisplayReference(" @ ")));
        Assert.True(ShouldInfluence("Assist", 0.80));
        // Influence needs assist mode, compared case-insensitively, and a confidence of at least
        // 0.80. So 0.79 is refused, and observe mode never influences, even at 1.
        Assert.False(ShouldInfluence("assist", 0.79) || ShouldInfluence("observe", 1));
    }

    [Fact]
    public void MinimizedPayload_RedactsSecrets_TruncatesTask_KeepsTwelveTrimmedCandidates()
    {
        // Sixteen candidates, made of " a ", two blanks and the letters b to n. Blanks are dropped
        // and the rest trimmed, leaving 14, and the cap of 12 keeps a through l.
        var candidates = new[] { " a ", "", " " }.Concat("bcdefghijklmn".Select(c => c.ToString()));
        // A null provider is written as "" and mode is always "route". The header-with-bearer, the
        // lowercase bearer and the API-KEY=value pair each collapse to one [redacted] marker.
        Assert.Equal("""{"provider":"","task":"[redacted] [redacted] [redacted]","mode":"route","candidates":["a","b","c","d","e","f","g","h","i","j","k","l"]}""",
            MinimizedPayload(null!, "Authorization: Bearer abc bearer xyz API-KEY=k1", candidates));
        // A 600-character task is cut to its first 500 characters.
        Assert.Contains($"\"{new string('x', 500)}\"", MinimizedPayload("p", new string('x', 600), []));
    }

    [Fact]
    public void PreviewText_Normalize_RepairsMojibake()
    {
        Assert.Equal("“a” ‘b’ c—d—e–f–g…", PreviewText.Normalize("â€œaâ€\u009D â€˜bâ€™ câ€”dâ\u0080\u0094eâ€“fâ\u0080\u0093gâ€¦"));
    }

    [Fact]
    public void ScrollClearance_And_ProviderRefresh_Timing()
    {
        // Bottom(true) reserves 16 units of clearance and Bottom(false) reserves none.
        Assert.Equal((16d, 0d), (ScrollClearance.Bottom(true), ScrollClearance.Bottom(false)));
        var now = new DateTime(2025, 1, 1, 12, 0, 0);
        // With the first flag set and the second clear, a refresh is due even though the scheduled
        // time is 5 seconds away; setting the second flag as well suppresses it.
        Assert.True(ProviderRefreshPolicy.IsDue(now, now.AddSeconds(5), true, false));
        Assert.False(ProviderRefreshPolicy.IsDue(now, now.AddSeconds(5), true, true));
        // With both flags clear, a refresh is due once now reaches the scheduled time.
        Assert.True(ProviderRefreshPolicy.IsDue(now, now, false, false));
        // A second argument 25 seconds past now schedules the next refresh one second out. An
        // equal one gives the full 30 seconds.
        Assert.Equal(now.AddSeconds(1), ProviderRefreshPolicy.NextRefresh(now, now.AddSeconds(25)));
        Assert.Equal(now.AddSeconds(30), ProviderRefreshPolicy.NextRefresh(now, now));
    }
}

[Collection("AppData")]
public class AgentAugmentationSettingsTests
{
    /// <summary>
    /// Save and Load are private statics found by name, so a rename surfaces here as a null method
    /// at run time, not as a compile error.
    /// </summary>
    static MethodInfo Pane(string name) => typeof(AgentAugmentationsPane).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;

    static (bool, string) Save(bool? on, string reference, string mode, string model)
    {
        var args = new object?[] { on, reference, mode, model, null };
        // The fifth parameter is an out string. Invoke writes it back into args[4], so the tuple
        // pairs success with the error text, and "" means no error.
        return ((bool)Pane("Save").Invoke(null, args)!, (string)args[4]!);
    }

    /// <summary>
    /// Compares the record's generated ToString, so field order and spacing in the expected strings
    /// follow the record declaration.
    /// </summary>
    static string Load() => Pane("Load").Invoke(null, null)!.ToString()!;

    [Fact]
    public void Pane_SaveThenLoad_RoundTripsThroughNativeSettings()
    {
        using var data = new TempAppData();
        // With no settings file, Load returns defaults: disabled, no credential, jev-latest,
        // observe mode and not_configured status.
        Assert.Equal("Jev { Enabled = False, CredentialRef = , Model = jev-latest, Mode = observe, Status = not_configured, Detail =  }", Load());
        // Mode is lowercased and the reference is trimmed and stored with one @. An unrecognised
        // model falls back to jev-latest, and status becomes configured.
        Assert.Equal((true, ""), Save(true, " @jev-key ", "Assist", "gpt-x"));
        Assert.Equal("Jev { Enabled = True, CredentialRef = @jev-key, Model = jev-latest, Mode = assist, Status = configured, Detail =  }", Load());
        // A null enabled flag keeps the stored True, and "other" is stored as @other.
        Assert.Equal((true, ""), Save(null, "other", "observe", "jev-preview"));
        Assert.Equal("Jev { Enabled = True, CredentialRef = @other, Model = jev-preview, Mode = observe, Status = configured, Detail =  }", Load());
    }

    [Fact]
    public void Pane_Load_UsesJevEntryOnly_AndReadsOnlyLiteralTrue()
    {
        using var data = new TempAppData();
        File.WriteAllText(Path.Combine(data.Settings, "augmentations.json"),
            """{"augmentations":[{"id":"other","enabled":true},{"id":"jev","enabled":"true","credential_ref":"k","model":"JEV-PREVIEW","mode":7,"status":"error","detail":"boom"}]}""");
        // Load looks only at the entry with id "jev". The string "true" does not enable it, the
        // numeric mode falls back to observe, the model is lowercased, k gains an @, and status
        // and detail are copied verbatim.
        Assert.Equal("Jev { Enabled = False, CredentialRef = @k, Model = jev-preview, Mode = observe, Status = error, Detail = boom }", Load());
    }
}
