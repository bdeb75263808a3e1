/*
 * Maps a conversation's busy flag and free-text phase strings to one ChatRuntimeKind, and supplies
 * the rank, label, tooltip and dismiss rule shown for it in the sidebar. Classification uses
 * case-insensitive substring, prefix or exact matching on phase wording. While busy, the live
 * phase chooses between attention, queued, paused and working. When not busy, a non-blank pending
 * outcome overrides the phase, and only failure, completion or attention wording yields a kind
 * other than Idle.
 */
using System;

namespace Rallano;

/// <summary>
/// Cursor-style runtime state for sidebar conversation rows.
/// </summary>
internal static class ChatRuntime
{
    /// <summary>Duration of one full working-indicator spin (~1.34 s).</summary>
    public static readonly TimeSpan WorkingSpinDuration = TimeSpan.FromSeconds(90d / 67d);

    public static ChatRuntimeKind Classify(bool busy, string? phase, string? pending)
    {
        string p = phase ?? "";
        if (busy)
        {
            // Checks run in this order, so a phase containing both "approval" and "queue" is
            // NeedsAttention, never Queued.
            if (IsAttention(p)) return ChatRuntimeKind.NeedsAttention;
            if (IsQueued(p)) return ChatRuntimeKind.Queued;
            if (IsPaused(p)) return ChatRuntimeKind.Paused;
            return ChatRuntimeKind.Working;
        }

        // Failure is tested before done and attention, so pending "Failed: input rejected" gives
        // Failed even though it contains "input".
        string outcome = string.IsNullOrWhiteSpace(pending) ? p : pending;
        if (IsFailure(outcome)) return ChatRuntimeKind.Failed;
        if (IsDone(outcome)) return ChatRuntimeKind.Done;
        if (IsAttention(outcome)) return ChatRuntimeKind.NeedsAttention;
        return ChatRuntimeKind.Idle;
    }

    /// <summary>
    /// Ranks Failed highest at 6 down to Done at 1; Idle and any unlisted value rank 0.
    /// </summary>
    public static int Priority(ChatRuntimeKind kind) => kind switch
    {
        ChatRuntimeKind.Failed => 6,
        ChatRuntimeKind.NeedsAttention => 5,
        ChatRuntimeKind.Working => 4,
        ChatRuntimeKind.Queued => 3,
        ChatRuntimeKind.Paused => 2,
        ChatRuntimeKind.Done => 1,
        _ => 0
    };

    /// <summary>
    /// Idle and unlisted values get an empty label.
    /// </summary>
    public static string Label(ChatRuntimeKind kind) => kind switch
    {
        ChatRuntimeKind.Working => "Working",
        ChatRuntimeKind.NeedsAttention => "Needs Attention",
        ChatRuntimeKind.Done => "Done",
        ChatRuntimeKind.Failed => "Failed",
        ChatRuntimeKind.Queued => "Queued",
        ChatRuntimeKind.Paused => "Paused",
        _ => ""
    };

    /// <summary>
    /// Working, NeedsAttention and Idle are the kinds left out here.
    /// </summary>
    public static bool IsDismissible(ChatRuntimeKind kind) =>
        kind is ChatRuntimeKind.Queued or ChatRuntimeKind.Paused or ChatRuntimeKind.Failed or ChatRuntimeKind.Done;

    /// <summary>Live activity when working; otherwise held terminal outcome; else idle.</summary>
    public static ChatRuntimeKind RailKind(bool busy, string? activityPhase, string? heldPhase)
    {
        // While busy, Classify reads only activityPhase; the held phase matters once busy is
        // false.
        if (busy)
            return Classify(busy: true, activityPhase, heldPhase);
        if (string.IsNullOrWhiteSpace(heldPhase))
            return ChatRuntimeKind.Idle;
        // The held phase serves as both phase and pending, so an unmatched held phase such as
        // "Running" yields Idle.
        return Classify(busy: false, heldPhase, heldPhase);
    }

    public static string Tooltip(ChatRuntimeKind kind, string? phase)
    {
        string text = (phase ?? "").Trim();
        // Arms are tried top to bottom, so an attention phase mentioning both approval and
        // conflict shows the approval text. Other non-empty attention or failure phases are shown
        // as-is, and everything else falls back to Label.
        return kind switch
        {
            ChatRuntimeKind.NeedsAttention when text.Contains("approval", StringComparison.OrdinalIgnoreCase)
                => "Broker approval required",
            ChatRuntimeKind.NeedsAttention when text.Contains("conflict", StringComparison.OrdinalIgnoreCase)
                => "Conflict requires review",
            ChatRuntimeKind.NeedsAttention when text.Contains("question", StringComparison.OrdinalIgnoreCase)
                => "Needs your input",
            ChatRuntimeKind.NeedsAttention when text.Length > 0 => text,
            ChatRuntimeKind.Failed when text.Length > 0 => text,
            _ => Label(kind)
        };
    }

    /// <summary>Sub-agent copy with proper English plural.</summary>
    public static string AgentSummary(int activeAgents)
    {
        // Zero or negative counts give an empty string; 1 gives "1 sub-agent" and 3 gives "3
        // sub-agents".
        if (activeAgents <= 0)
            return "";
        return activeAgents == 1 ? "1 sub-agent" : $"{activeAgents} sub-agents";
    }

    /// <summary>
    /// Substring tests, so "authenticat" covers authenticate and authentication, and any phase
    /// mentioning input counts.
    /// </summary>
    private static bool IsAttention(string phase) =>
        phase.Contains("approval", StringComparison.OrdinalIgnoreCase)
        || phase.Contains("question", StringComparison.OrdinalIgnoreCase)
        || phase.Contains("waiting for user", StringComparison.OrdinalIgnoreCase)
        || phase.Contains("conflict", StringComparison.OrdinalIgnoreCase)
        || phase.Contains("sign-in", StringComparison.OrdinalIgnoreCase)
        || phase.Contains("input", StringComparison.OrdinalIgnoreCase)
        || phase.Contains("authenticat", StringComparison.OrdinalIgnoreCase);

    private static bool IsQueued(string phase) =>
        phase.Contains("queue", StringComparison.OrdinalIgnoreCase)
        || phase.Contains("Starting conversation", StringComparison.OrdinalIgnoreCase)
        || phase.Contains("waiting for execution", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "paus" matches pause, paused and pausing.
    /// </summary>
    private static bool IsPaused(string phase) =>
        phase.Contains("paus", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefix tests, so only phases that begin with these words count as failures.
    /// </summary>
    private static bool IsFailure(string phase) =>
        phase.StartsWith("Failed", StringComparison.OrdinalIgnoreCase)
        || phase.StartsWith("Timed out", StringComparison.OrdinalIgnoreCase)
        || phase.StartsWith("Disconnected", StringComparison.OrdinalIgnoreCase)
        || phase.StartsWith("Connection error", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exact matches apart from case, so "Completed successfully" is not Done.
    /// </summary>
    private static bool IsDone(string phase) =>
        phase.Equals("Completed", StringComparison.OrdinalIgnoreCase)
        || phase.Equals("Done", StringComparison.OrdinalIgnoreCase);
}

internal enum ChatRuntimeKind { Idle, Working, NeedsAttention, Done, Failed, Queued, Paused }
