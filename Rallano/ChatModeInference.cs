/*
 * Guesses from a user message whether the chat should switch between Ask, Plan and Execute, using
 * keyword regexes. Each Looks predicate combines the same patterns in its own order. SuggestedMode
 * chains them: from Ask a planning request wins, then any mutation suggests Execute, and from Plan
 * a pure question suggests Ask. Negations and talk about the modes themselves are checked so
 * phrases like "don't edit" or "plan mode" do not trigger a switch.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rallano;

/// <summary>
/// Infers Ask/Plan/Execute from the user's message.
/// </summary>
internal static class ChatModeInference
{
    /// <summary>
    /// Whole-word verbs that signal a change; matching ignores case, so "Fix" counts.
    /// </summary>
    private static readonly Regex MutationVerb = new(
        @"\b(implement|fix|add|build|create|update|change|modify|refactor|delete|remove|rename|migrate|deploy|install|write|patch|ship|replace|rewrite|wire|apply|edit|insert|append|move|adjust|configure|enable|disable|upgrade|uninstall)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a leading question word or a trailing ASCII or full-width question mark.
    /// </summary>
    private static readonly Regex QuestionCue = new(
        @"^\s*(what|why|how|when|where|who|which|does|do|is|are|can|could|would|should|explain|describe|tell me|clarify)\b|[?？]\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex PlanningRequest = new(
        @"\b(create|draft|write|make|produce|prepare|develop|outline|propose)\s+(?:an?\s+)?(?:implementation\s+|project\s+|migration\s+|rollout\s+)?plan\b|\bplan\s+(?:(?:this|the|our|my|an?)\s+)?(?:implementation|migration|rollout|work|change|feature|project)\b|\bplan\s+(?:how|out|for)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Singleline lets .{0,45} cross newlines, so an action verb and "plan" up to 45 characters
    /// apart, in either order, still match, as in "implement the approved plan".
    /// </summary>
    private static readonly Regex PlanExecution = new(
        @"\b(implement|execute|build|apply|carry\s+out|work\s+through|follow)\b.{0,45}\b(?:the|this|approved|existing)?\s*plan\b|\bplan\b.{0,45}\b(implement|execute|build|apply|carry\s+out)\b",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex NegatedAction = new(
        @"\b(do\s+not|don't|dont|never|without)\s+(implement|execute|build|apply|change|modify|edit|delete|remove|write)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ModeDiscussion = new(
        @"\b(ask|plan|execute)\s+mode\b|\bmodes?\s+(ask|plan|execute)\b|\bmode\s+(selector|switch|suggestion|routing)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a # or @ reference to an ssh_ name, optionally quoted, or one of three fixed tool
    /// names.
    /// </summary>
    private static readonly Regex BrokerIntent = new(
        @"[#@]\s*""?ssh_[A-Za-z0-9_.-]+""?|\bscylla_ssh\b|\bscylla_aws\b|\bscylla_browser_control\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool LooksLikeBrokerIntent(string? text)
    {
        return !string.IsNullOrWhiteSpace(text) && BrokerIntent.IsMatch(text);
    }

    public static bool LooksLikePureQuestion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        string trimmed = text.Trim();
        // Messages over 600 characters are never treated as pure questions.
        if (trimmed.Length > 600)
            return false;
        if (LooksLikeBrokerIntent(trimmed))
            return false;
        if (PlanExecution.IsMatch(trimmed) && !NegatedAction.IsMatch(trimmed))
            return false;
        if (MutationVerb.IsMatch(trimmed)
            && !ModeDiscussion.IsMatch(trimmed)
            && !NegatedAction.IsMatch(trimmed))
            return false;
        return QuestionCue.IsMatch(trimmed);
    }

    public static bool LooksLikePlanningRequest(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || ModeDiscussion.IsMatch(text))
            return false;
        // A planning phrase counts only when no execute-the-plan phrase is present, or when that
        // phrase is negated.
        return PlanningRequest.IsMatch(text)
            && (!PlanExecution.IsMatch(text) || NegatedAction.IsMatch(text));
    }

    public static bool LooksLikeMutation(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Broker references win before negation is checked, so "never edit #ssh_host" still
        // returns true.
        if (LooksLikeBrokerIntent(text))
            return true;
        if (NegatedAction.IsMatch(text))
            return false;
        if (PlanExecution.IsMatch(text))
            return true;
        return MutationVerb.IsMatch(text) && !ModeDiscussion.IsMatch(text);
    }

    public static string? SuggestedMode(string currentMode, string? text)
    {
        // Execute is never left automatically and mode names compare without case; null means keep
        // the current mode.
        if (string.IsNullOrWhiteSpace(text) || currentMode.Equals("Execute", StringComparison.OrdinalIgnoreCase))
            return null;
        if (currentMode.Equals("Ask", StringComparison.OrdinalIgnoreCase) && LooksLikePlanningRequest(text))
            return "Plan";
        if (LooksLikeMutation(text))
            return "Execute";
        if (currentMode.Equals("Plan", StringComparison.OrdinalIgnoreCase) && LooksLikePureQuestion(text))
            return "Ask";
        return null;
    }

    public static bool LooksLikeComplexPlanCandidate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length <= 600)
            return false;
        if (LooksLikeBrokerIntent(text))
            return false;
        // A long message qualifies when at least three lines start with [ or a list marker such as
        // "1.", "2)" or "- ".
        return text.Split('\n').Count(line =>
            line.TrimStart().StartsWith('[') || Regex.IsMatch(line, @"^\s*(?:\d+[.)]|[-*])\s")) >= 3;
    }
}
