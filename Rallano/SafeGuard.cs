/*
 * Holds the shapes of Safe Guard results: one finding per match, grouped by file and then by rule.
 * SafeGuardScan.Group fills these groups, raising a pattern group's severity to CRITICAL when any
 * finding in it is critical.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.UI;

namespace Rallano;

// One current explicit-scan finding.
internal sealed class SafeGuardFinding
{
    public string Path { get; init; } = "";
    public int Line { get; init; }
    public string RuleId { get; init; } = "";
    public string RuleName { get; init; } = "";
    public string Severity { get; init; } = "";
    public string Explanation { get; init; } = "";
    public string RedactedPreview { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string Status { get; init; } = "";
}

internal sealed class SafeGuardPatternGroup
{
    /// <summary>
    /// Holds the finding's rule id, or its rule name when the id is blank, and is matched
    /// case-insensitively when grouping.
    /// </summary>
    public string RuleId { get; set; } = "";
    public string RuleName { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Explanation { get; set; } = "";
    public string RedactedPreview { get; set; } = "";
    /// <summary>
    /// Group keeps this equal to Findings.Count after every added finding.
    /// </summary>
    public int Count { get; set; }
    public List<SafeGuardFinding> Findings { get; } = new();
    /// <summary>
    /// True while any finding's status is empty or OPEN; a group whose findings all have other
    /// statuses needs no decision.
    /// </summary>
    public bool NeedsDecision => Findings.Exists(finding => finding.Status is ""
        or "OPEN");
}

internal sealed class SafeGuardFileGroup
{
    public string Path { get; init; } = "";
    public List<SafeGuardPatternGroup> Patterns { get; } = new();
}
