/*
 * Pins the chat rules one input at a time. It checks mode suggestions drawn from prompt wording,
 * and the runtime kind built from a busy flag, phase text and outcome, together with its priority,
 * dismissibility and tooltip. It also checks recovery of the visible text from messages wrapped in
 * display markers, short titles, and composer placeholders and clearing. The remaining cases cover
 * pending-turn merging, completion list parsing, line lookup in a buffer and the command palette
 * filter. Each assertion states one rule with its input and expected output, so a changed rule
 * fails on a single line.
 */
using K = Rallano.ChatRuntimeKind;
using M = Rallano.ChatModeInference;
using CR = Rallano.ChatRuntime;
using CD = Rallano.ChatDisplayText;
using CP = Rallano.ComposerPrompt;

namespace Rallano.Tests;

public class ChatAndComposerTests
{
    [Fact]
    public void SuggestedMode_Rules()
    {
        (string, string, string?)[] cases =
        [
            ("Ask", "fix the login bug", "Execute"),
            ("Execute", "why does it fail?", null),
            ("ask", "create a plan for the migration", "Plan"),
            ("Ask", "plan the migration", "Plan"),
            ("Plan", "create a plan for the migration", "Execute"),
            ("Ask", "draft a plan and then implement it", "Execute"),
            ("Plan", "is the fixture loaded?", "Ask"),
            ("Plan", "it works now？", "Ask"),
            ("Ask", "why does it fail?", null),
            ("Plan", "why " + new string('x', 600) + "?", null),
            ("Plan", "the plan looks good,\nnow carry out", "Execute"),
            ("Ask", "don't implement anything yet", null),
            ("Ask", "don't ever implement it", "Execute"),
            ("Ask", "don't delete on #ssh_box", "Execute"),
            ("Ask", "create a plan in plan mode", null),
            ("Plan", "how do I change the mode selector?", "Ask"),
        ];
        // Each case maps (current mode, text) to a suggested mode, where null means stay.
        // Imperative change requests suggest Execute, and a question mark, including the
        // full-width one, moves Plan to Ask but not Ask or Execute. Asking for a plan suggests
        // Plan from Ask and Execute from Plan, and plan-then-implement suggests Execute. "don't
        // implement anything yet" stays, but "don't ever implement" and "don't delete" suggest
        // Execute. Mentioning plan mode stays, and a 600-character question gets nothing. Mode
        // names match case-insensitively.
        foreach (var (mode, text, want) in cases) Assert.Equal((text, want), (text, M.SuggestedMode(mode, text)));
    }

    [Fact]
    public void Classify_BusyPhaseDecides_ThenOutcomeWithFailureFirst()
    {
        // While busy the phase decides, even against a Failed outcome: an approval phase needs
        // attention, starting counts as queued, and pausing as paused.
        Assert.Equal(K.Working, CR.Classify(true, "Running tools", "Failed"));
        Assert.Equal(K.NeedsAttention, CR.Classify(true, "Queued for approval", null));
        Assert.Equal(K.Queued, CR.Classify(true, "Starting conversation", null));
        Assert.Equal(K.Paused, CR.Classify(true, "Pausing", null));
        // When not busy, an outcome starting with Failed wins. Otherwise a "completed" phase with
        // a blank outcome is Done, ignoring case. "Done with warnings" and "In queue" are Idle,
        // while Authenticating still needs attention.
        Assert.Equal(K.Failed, CR.Classify(false, "Completed", "Failed: approval denied"));
        Assert.Equal(K.Done, CR.Classify(false, "completed", " "));
        Assert.Equal(K.Idle, CR.Classify(false, "Done with warnings", null));
        Assert.Equal(K.NeedsAttention, CR.Classify(false, "Authenticating", null));
        Assert.Equal(K.Idle, CR.Classify(false, "In queue", null));
    }

    [Fact]
    public void RailKind_HeldPhase()
    {
        // The rail also shows Working while busy. When idle, a waiting-for-approval phase with a
        // blank outcome is Idle, and a "Done" outcome is Done.
        Assert.Equal(K.Working, CR.RailKind(true, "Running", "Failed"));
        Assert.Equal(K.Idle, CR.RailKind(false, "Waiting for approval", " "));
        Assert.Equal(K.Done, CR.RailKind(false, "Running", "Done"));
    }

    [Fact]
    public void Priority_Dismissible_Tooltip()
    {
        K[] order = [K.Failed, K.NeedsAttention, K.Working, K.Queued, K.Paused, K.Done, K.Idle];
        // Priority runs from 6 for Failed down to 0 for Idle.
        Assert.Equal([6, 5, 4, 3, 2, 1, 0], order.Select(CR.Priority));
        // Failed, Queued, Paused and Done can be dismissed, but NeedsAttention, Working and Idle
        // cannot.
        Assert.Equal([true, false, false, true, true, true, false], order.Select(CR.IsDismissible));
        // Approval outranks conflict when both words appear, and conflict matches in any case.
        Assert.Equal("Broker approval required", CR.Tooltip(K.NeedsAttention, "conflict on approval"));
        Assert.Equal("Conflict requires review", CR.Tooltip(K.NeedsAttention, "merge CONFLICT"));
        // "question" gets the generic prompt, while "sign-in needed" is shown trimmed.
        Assert.Equal("Needs your input", CR.Tooltip(K.NeedsAttention, "question"));
        Assert.Equal("sign-in needed", CR.Tooltip(K.NeedsAttention, "  sign-in needed "));
        // Failed shows its trimmed detail, or "Failed" when the detail is null.
        Assert.Equal("Timed out", CR.Tooltip(K.Failed, " Timed out "));
        Assert.Equal("Failed", CR.Tooltip(K.Failed, null));
    }

    [Fact]
    public void VisibleUserText_Rules()
    {
        const string O = "<rallano-display-json>", C = "</rallano-display-json>";
        // Null gives "", and plain text is trimmed.
        Assert.Equal("", CD.VisibleUserText(null!));
        Assert.Equal("hi", CD.VisibleUserText("  hi \n"));
        // A JSON string payload is shown, and text before the opening marker and after the closing
        // marker is dropped.
        Assert.Equal("hello", CD.VisibleUserText($"hdr{O}\" hello \"{C} hidden"));
        // For an object payload the text field of the first block is used and trimmed, and later
        // blocks are ignored.
        Assert.Equal("hi", CD.VisibleUserText($"{O}{{\"text\":\" hi \"}}{C}{O}\"second\"{C}"));
        // A closing marker inside the JSON string does not end the block early.
        Assert.Equal($"a{C}b", CD.VisibleUserText($"{O}{{\"text\":\"a{C}b\"}}{C}"));
        // An unterminated block still yields its text field, with escaped quotes decoded.
        Assert.Equal("say \"hi\"", CD.VisibleUserText($"{O}{{\"text\":\"say \\\"hi\\\"\",\"x\":"));
        // An empty text field means nothing to show, so the trimmed raw message comes back.
        Assert.Equal($"{O}{{\"text\":\"\"}}", CD.VisibleUserText($" {O}{{\"text\":\"\"}} "));
        // An object without a text field is returned unchanged, markers included.
        Assert.Equal($"{O}{{\"n\":1}}{C}", CD.VisibleUserText($"{O}{{\"n\":1}}{C}"));
    }

    [Fact]
    public void ShortDisplayTitle_Rules()
    {
        // Whitespace runs collapse and four words are kept by default.
        Assert.Equal("fix the bug now", CD.ShortDisplayTitle("  fix the\tbug \n now please"));
        // The second argument caps the word count, applied to the text extracted from the markers.
        Assert.Equal("hi there", CD.ShortDisplayTitle("<rallano-display-json>\"hi there you\"</rallano-display-json>", 2));
        // A character cap stops before a word that would overflow it, so " b" after 99 letters is
        // dropped.
        Assert.Equal(new string('a', 99), CD.ShortDisplayTitle(new string('a', 99) + " b"));
    }

    [Fact]
    public void ComposerPrompt_Rules()
    {
        // The first flag selects the interrupt placeholder over the follow-up one.
        Assert.Equal(CP.InterruptPlaceholder, CP.Placeholder(true, false));
        Assert.Equal(CP.FollowUpPlaceholder, CP.Placeholder(false, true));
        Assert.Equal(CP.StartPlaceholder, CP.Placeholder(false, false));
        // The busy rejection phrase is matched case-insensitively.
        Assert.True(CP.IsBusyRejection("Agent is ALREADY WORKING on a job"));
        // The composer clears only when the submitted and current texts match after trimming.
        // Blank or null text never clears it.
        Assert.True(CP.ShouldClearAfterJob(" hi ", "hi\n"));
        Assert.False(CP.ShouldClearAfterJob(" ", ""));
        Assert.False(CP.ShouldClearAfterJob("hi", null));
    }

    [Fact]
    public void WithPending_AcksFromBaselineOnly()
    {
        CP.Turn a = new(true, "hi", ""), b = new(false, "ok", "");
        var history = new List<CP.Turn> { a, b };
        // A null pending turn returns a new list and reports no acknowledgement.
        Assert.NotSame(history, CP.WithPending(history, null, 0, out var d0));
        // A negative baseline searches from the start, so a is found and acknowledged rather than
        // appended again.
        Assert.Equal([a, b], CP.WithPending(history, a, -3, out var d1));
        // Baseline 1 searches only from b onward, so a is appended and not acknowledged.
        Assert.Equal([a, b, a], CP.WithPending(history, a, 1, out var d2));
        // A different attachment key makes the turn unequal, so it is appended.
        Assert.Equal(3, CP.WithPending(history, a with { AttachmentKey = "k" }, 0, out var d3).Count);
        Assert.Equal((false, true, false, false), (d0, d1, d2, d3));
        // The caller's history list is never modified.
        Assert.Equal(2, history.Count);
    }

    [Fact]
    public void CompletionsParse_Rules()
    {
        // Plain strings become completions with @"…" inserts, backslashes turned into forward
        // slashes, and the path as detail. Empty strings and objects without insert are dropped,
        // and a missing detail becomes "".
        var r = ComposerCompletions.Parse("""["a.cs", "src\\b.cs", "", {"label":"L","detail":"D","insert":"I"}, {"label":"x"}, {"label":"M","insert":"J"}]""");
        Assert.Equal(new ComposerCompletion("a.cs", "a.cs", "@\"a.cs\""), r[0]);
        Assert.Equal(("src\\b.cs", "@\"src/b.cs\""), (r[1].Detail, r[1].Insert));
        Assert.Equal(new ComposerCompletion("L", "D", "I"), r[2]);
        Assert.Equal(new ComposerCompletion("M", "", "J"), r[3]);
        Assert.Equal(4, r.Length);
        // Blank text, malformed JSON or a non-array all give an empty result.
        Assert.Empty(ComposerCompletions.Parse(" "));
        Assert.Empty(ComposerCompletions.Parse("[oops"));
        Assert.Empty(ComposerCompletions.Parse("""{"label":"L","insert":"I"}"""));
        // One entry of the wrong kind empties the whole result, not only that entry.
        Assert.Empty(ComposerCompletions.Parse("""[{"label":"L","insert":"I"}, {"label":1,"insert":"I"}]"""));
        Assert.Empty(ComposerCompletions.Parse("""["a.cs", 5]"""));
    }

    [Fact]
    public void LineAt_Rules()
    {
        // Returns the start and end offsets of the line holding the offset, without its newline.
        // An offset on a newline belongs to the line before it.
        Assert.Equal((3, 5), CodeSelection.LineAt("ab\ncd", 4));
        Assert.Equal((0, 2), CodeSelection.LineAt("ab\ncd", 2));
        // An empty line gives equal start and end.
        Assert.Equal((2, 2), CodeSelection.LineAt("a\n\nb", 2));
        // Empty text gives (0, 0), and offsets past the end clamp to the last line.
        Assert.Equal((0, 0), CodeSelection.LineAt("", 3));
        Assert.Equal((3, 5), CodeSelection.LineAt("ab\ncd", 99));
    }

    [Fact]
    public void CommandCatalog_Filter()
    {
        // Adding "file.open" again replaces the first entry. The command whose canRun returns
        // false never shows, as the "push" query confirms.
        var c = new CommandCatalog();
        c.Add("file.open", "Open File", "File", "Ctrl+O");
        c.Add("view.zoom", "Zoom In", "View");
        c.Add("git.push", "Push", "Git", canRun: () => false);
        c.Add("file.close", "Close", "File");
        c.Add("file.open", "Open Any", "file");
        // A blank query lists every runnable command in the order file.close, file.open,
        // view.zoom.
        Assert.Equal(["file.close", "file.open", "view.zoom"], c.Filter("  ").Select(i => i.Id));
        // Titles, ids and categories are all searched case-insensitively after trimming: "any"
        // hits a title, "w.z" only an id, and " FIle " both File entries.
        Assert.Equal("Open Any", c.Filter("any")[0].Title);
        Assert.Equal(["view.zoom"], c.Filter("ZOOM").Select(i => i.Id));
        Assert.Equal(["file.close", "file.open"], c.Filter(" FIle ").Select(i => i.Id));
        Assert.Equal(["view.zoom"], c.Filter("w.z").Select(i => i.Id));
        Assert.Empty(c.Filter("push"));
    }
}
