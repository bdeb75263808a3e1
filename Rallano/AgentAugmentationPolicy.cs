/*
 * Static helpers that normalize agent mode and model names, turn credential references into bare
 * or @-prefixed names, decide whether a result may influence routing, and build a redacted,
 * length-capped JSON routing payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rallano;

internal static class AgentAugmentationPolicy {
    public static bool IsPrimaryProvider(string id) => id is "cursor" or "copilot" or "openai" or "openai-api" or "claude" or "claude-api";

    /// <summary>
    /// Any other value, including null, becomes "observe" (case-insensitive).
    /// </summary>
    public static string NormalizeMode(string mode) => string.Equals(mode, "assist", StringComparison.OrdinalIgnoreCase) ? "assist" : "observe";

    public static string NormalizeModel(string model) => string.Equals(model, "jev-preview", StringComparison.OrdinalIgnoreCase) ? "jev-preview" : "jev-latest";

    public static string CredentialName(string? reference) {
        string value = (reference ?? "").Trim();
        // Only one leading @ is removed: " @ key " becomes "key", while "@@key" becomes "@key".
        if (value.StartsWith('@')) value = value[1..].Trim();
        return value;
    }

    public static string DisplayReference(string? reference) => CredentialName(reference) is { Length: > 0 } name ? $"@{name}" : "";

    /// <summary>
    /// Needs assist mode and confidence of at least 0.80, so 0.79 fails, and observe mode fails at
    /// any confidence.
    /// </summary>
    public static bool ShouldInfluence(string mode, double confidence) => string.Equals(mode, "assist", StringComparison.OrdinalIgnoreCase) && confidence >= 0.80;

    public static string MinimizedPayload(string provider, string task, IEnumerable<string> candidates) {
        // Redaction runs before truncation, so a secret that crosses the 500-character cut is
        // still replaced.
        string cleaned = Regex.Replace(task ?? "", @"(?i)(authorization\s*:\s*bearer\s+\S+|bearer\s+\S+|api[_-]?key\s*[:=]\s*\S+)", "[redacted]");
        cleaned = cleaned.Length > 500 ? cleaned[..500] : cleaned;
        // Blank candidates are dropped before Take, so up to 12 non-blank trimmed entries are
        // kept, duplicates included.
        return JsonSerializer.Serialize(new { provider = provider ?? "", task = cleaned, mode = "route", candidates = candidates.Where(c => !string.IsNullOrWhiteSpace(c)).Take(12).Select(c => c.Trim()).ToArray() });
    }
}
