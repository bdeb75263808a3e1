namespace Rallano;

/// <summary>Pure composer rules for the Rallano prompt (busy placeholder, UI-side queue; unit-testable).</summary>
internal static class ComposerPrompt
{
    public const string InterruptPlaceholder = "Interupt ongoing job with a follow-up message";
    public const string FollowUpPlaceholder = "Follow-up with another message, use #connections @files or /skills as needed";
    public const string StartPlaceholder = "Start here. Use @filename, $key, #connection, #terminal, or /skill…";

    /// <summary>No active conversation: prefer Start / interrupt, not follow-up invitation.</summary>
    public static string Placeholder(bool jobRunning, bool hasConversation) =>
        jobRunning ? InterruptPlaceholder : (hasConversation ? FollowUpPlaceholder : StartPlaceholder);

    /// <summary>
    /// A case-insensitive substring match anywhere in the error text.
    /// </summary>
    public static bool IsBusyRejection(string? error) =>
        !string.IsNullOrWhiteSpace(error) && error.Contains("already working", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only when the finished job was this exact prompt and the composer was not edited since Send.
    /// Used after <c>dev.prompt</c> so the UI clears even if turns.jsonl / RefreshChrome ordering is late.
    /// </summary>
    public static bool ShouldClearAfterJob(string? composerText, string? lastSentText)
    {
        var draft = (composerText ?? "").Trim();
        // An empty draft never clears, even when the sent text was also empty.
        if (draft.Length == 0) return false;
        var sent = (lastSentText ?? "").Trim();
        return sent.Length > 0 && draft == sent;
    }

    public readonly record struct Turn(bool User, string Text, string AttachmentKey);

    /// <summary>
    /// Pending row until <paramref name="history"/> contains that exact turn (from baseline onward).
    /// Older identical turns before baseline do not delivery-ack a resend.
    /// </summary>
    public static List<Turn> WithPending(IReadOnlyList<Turn> history, Turn? pending, int baseline, out bool delivered)
    {
        delivered = false;
        // Always returns a new list, so the caller's history is never mutated.
        if (pending is not { } p) return [.. history];
        // A negative baseline counts as 0. Matching turns before the baseline don't acknowledge a
        // resend.
        for (var i = Math.Max(0, baseline); i < history.Count; i++)
        {
            // Record struct equality compares User, Text and AttachmentKey, with ordinal string
            // comparison.
            if (history[i] == p)
            {
                delivered = true;
                return [.. history];
            }
        }
        var list = history.ToList();
        list.Add(p);
        return list;
    }
}
