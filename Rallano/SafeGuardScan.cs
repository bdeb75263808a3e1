using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rallano;

/// <summary>
/// The whole-project Safe Guard result the app summons on demand. Status
/// "EXCLUDED" marks the baseline the user leaves behind; anything else still
/// needs an action.
/// </summary>
internal sealed class SafeGuardScan {
    /// <summary>
    /// Missing or non-boolean "ok" in the envelope reads as false, so the scan counts as failed.
    /// </summary>
    public bool Ok { get; init; }
    public string Admission { get; init; } = "";
    public string Error { get; init; } = "";
    public int Critical { get; init; }
    public int Review { get; init; }
    public int Info { get; init; }
    public int Remaining { get; init; }
    public IReadOnlyList<SafeGuardFinding> Findings { get; init; } = Array.Empty<SafeGuardFinding>();

    /// <summary>True when a successful scan left findings remaining.</summary>
    public bool NeedsReview => Ok && Remaining > 0;

    /// <summary>
    /// Blank status counts as open, and the match is exact: "open" in lower case is not open.
    /// </summary>
    public IEnumerable<SafeGuardFinding> OpenFindings =>
        Findings.Where(finding => finding.Status is "" or "OPEN");

    /// <summary>Distinct open paths, compared case-insensitively.</summary>
    public int OpenFileCount => OpenFindings.Select(finding => finding.Path).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>True when there is an actionable report to export (never for a failed scan).</summary>
    public bool HasReport => Ok && OpenFileCount > 0;

    /// <summary>
    /// Nests the flat scan result into a tree: files at the top, the pattern
    /// groups within each file, and the findings of each pattern. EXCLUDED
    /// baselines and findings without a path stay out.
    /// </summary>
    public static IReadOnlyList<SafeGuardFileGroup> Group(IEnumerable<SafeGuardFinding> findings) {
        List<SafeGuardFileGroup> files = new();
        foreach (SafeGuardFinding finding in findings) {
            // Only EXCLUDED is dropped here, so findings with other non-open statuses still get
            // grouped; OpenOf filters by status again.
            if (finding.Status == "EXCLUDED" || string.IsNullOrWhiteSpace(finding.Path)) continue;
            // Paths match case-insensitively, and the group keeps the casing of the first finding
            // seen. Files stay in first-seen order.
            SafeGuardFileGroup? file = files.FirstOrDefault(row => string.Equals(row.Path, finding.Path, StringComparison.OrdinalIgnoreCase));
            if (file is null) {
                file = new SafeGuardFileGroup { Path = finding.Path };
                files.Add(file);
            }
            // Falls back to the rule name when the id is blank. When both are blank, the key is ""
            // and all such findings in a file share one group.
            string rule = string.IsNullOrWhiteSpace(finding.RuleId) ? finding.RuleName : finding.RuleId;
            SafeGuardPatternGroup? pattern = file.Patterns.FirstOrDefault(row => string.Equals(row.RuleId, rule, StringComparison.OrdinalIgnoreCase));
            if (pattern is null) {
                // Explanation and preview come from the first finding of the pattern; later
                // findings do not change them.
                pattern = new SafeGuardPatternGroup {
                    RuleId = rule,
                    RuleName = string.IsNullOrWhiteSpace(finding.RuleName) ? rule : finding.RuleName,
                    Severity = finding.Severity,
                    Explanation = finding.Explanation,
                    RedactedPreview = finding.RedactedPreview,
                };
                file.Patterns.Add(pattern);
            } else if (pattern.Severity != "CRITICAL" && finding.Severity == "CRITICAL") {
                pattern.Severity = "CRITICAL";
            }
            pattern.Findings.Add(finding);
            // Count is kept equal to Findings.Count after every add.
            pattern.Count = pattern.Findings.Count;
        }
        return files;
    }

    /// <summary>Open findings of one severity across a grouped view.</summary>
    public static List<SafeGuardFinding> OpenOf(IReadOnlyList<SafeGuardFileGroup> files, string severity) {
        List<SafeGuardFinding> result = new();
        foreach (SafeGuardFileGroup file in files) {
            foreach (SafeGuardPatternGroup pattern in file.Patterns) {
                // Uses the group's severity, not each finding's. A REVIEW finding in a group
                // raised to CRITICAL is returned for "CRITICAL".
                if (!string.Equals(pattern.Severity, severity, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (SafeGuardFinding finding in pattern.Findings) {
                    if (finding.Status is "" or "OPEN") result.Add(finding);
                }
            }
        }
        return result;
    }

    /// <summary>Parses the scan envelope. Never throws on malformed JSON:
    /// unreadable output comes back as a quiet failure the menu can name.</summary>
    public static SafeGuardScan Parse(string? json) {
        // A null or blank input gives Ok = false with a message, not an exception.
        if (string.IsNullOrWhiteSpace(json)) return new SafeGuardScan { Error = "Safe Guard did not return a scan." };
        try {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) {
                return new SafeGuardScan { Error = "Safe Guard returned an unexpected scan." };
            }
            return new SafeGuardScan {
                Ok = Bool(root, "ok"),
                Admission = Text(root, "admission"),
                Error = Text(root, "error"),
                Critical = Int(root, "critical"),
                Review = Int(root, "review"),
                Info = Int(root, "info"),
                Remaining = Int(root, "remaining"),
                Findings = FindingsOf(root),
            };
        } catch (JsonException) {
            return new SafeGuardScan { Error = "Safe Guard returned an unreadable scan." };
        }
    }

    /// <summary>The root-addressed request the shell sends for review and removal.</summary>
    public static string FolderRequest(string root, string? fingerprint = null, string? path = null, string? reason = null) {
        // A null root is written as "". Optional keys are left out entirely instead of being sent
        // empty.
        Dictionary<string, string> request = new() { ["root"] = root ?? "" };
        if (!string.IsNullOrEmpty(fingerprint)) request["fingerprint"] = fingerprint!;
        if (!string.IsNullOrEmpty(path)) request["path"] = path!;
        if (!string.IsNullOrEmpty(reason)) request["reason"] = reason!;
        return JsonSerializer.Serialize(request);
    }

    private static List<SafeGuardFinding> FindingsOf(JsonElement root) {
        List<SafeGuardFinding> result = new();
        // A missing or non-array "findings" yields an empty list while the envelope still parses.
        if (!root.TryGetProperty("findings", out JsonElement array) || array.ValueKind != JsonValueKind.Array) return result;
        foreach (JsonElement element in array.EnumerateArray()) {
            // Non-object entries are skipped without error.
            if (element.ValueKind != JsonValueKind.Object) continue;
            result.Add(new SafeGuardFinding {
                Path = Text(element, "path"),
                RuleId = Text(element, "rule_id"),
                RuleName = Text(element, "rule_name"),
                Severity = Text(element, "severity"),
                Explanation = Text(element, "explanation"),
                RedactedPreview = Text(element, "redacted_preview"),
                Fingerprint = Text(element, "fingerprint"),
                Status = Text(element, "status"),
                Line = Int(element, "line"),
            });
        }
        return result;
    }

    private static string Text(JsonElement obj, string name) {
        // Numbers, null and other non-string values read as "".
        return obj.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? ""
            : "";
    }

    private static bool Bool(JsonElement obj, string name) {
        // Only a literal JSON true counts. The string "true" or the number 1 gives false.
        return obj.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.True;
    }

    private static int Int(JsonElement obj, string name) {
        // Numbers with a fraction or outside the Int32 range read as 0.
        return obj.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int value) ? value : 0;
    }
}

/// <summary>Find options: case sensitivity, whole word, regular expression.</summary>
internal readonly record struct SearchOptions(bool MatchCase, bool WholeWord, bool RegularExpression);
