using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallano;

internal enum EstateListFilter { All, NeedsAttention }

/// <summary>
/// One project root as the estate dashboard shows it. A blank Attention means nothing needs
/// attention.
/// </summary>
internal sealed class EstateRow
{
    public string ProjectId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Git { get; init; } = "";
    public string Build { get; init; } = "";
    public string Memory { get; init; } = "";
    public string Environment { get; init; } = "";
    public string Attention { get; init; } = "";
    public string AttentionDetail { get; init; } = "";
    public string Maintenance { get; init; } = "";
    public string MaintenanceObservedAt { get; init; } = "";
    public string Archetype { get; init; } = "";
}

internal sealed class EstateViewModel
{
    public IReadOnlyList<EstateRow> Rows { get; init; } = [];
    /// <summary>
    /// The time of the last refresh as display text, or "" when there has been none.
    /// </summary>
    public string Updated { get; init; } = "";

    public string HeaderCount => Rows.Count == 1 ? "1 project" : $"{Rows.Count} projects";

    /// <summary>
    /// A null scope means every row; otherwise only rows whose project id is in it. NeedsAttention
    /// then keeps the rows with a non-blank Attention.
    /// </summary>
    public IReadOnlyList<EstateRow> Visible(EstateListFilter filter, IReadOnlyCollection<string>? scopeProjectIds) => Rows
        .Where(row => scopeProjectIds is null || scopeProjectIds.Contains(row.ProjectId))
        .Where(row => filter == EstateListFilter.All || !string.IsNullOrWhiteSpace(row.Attention))
        .ToList();
}

internal static class EstateActionReviewText
{
    /// <summary>
    /// The detail on one line, labelled for review; a blank detail gives "".
    /// </summary>
    public static string Notice(string detail)
    {
        var text = string.Join(' ', (detail ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length == 0 ? "" : "Review: " + text;
    }
}

internal sealed record ArchetypeChoice(string Id, string Name);

internal sealed record ReleaseSet(string Id, string Name, IReadOnlyList<string> ProjectIds);

internal sealed class ReleaseSetList
{
    public bool Ok { get; init; }
    public string Error { get; init; } = "";
    public IReadOnlyList<ReleaseSet> Sets { get; init; } = [];
}

internal sealed record ProjectGroup(string Id, string Name, string Description, IReadOnlyList<string> ProjectIds);

internal sealed class ProjectGroupSet
{
    public bool Ok { get; init; }
    public string Error { get; init; } = "";
    public IReadOnlyList<ProjectGroup> Groups { get; init; } = [];

    /// <summary>
    /// The member ids of the group, or null for "" (all projects) or an id no group has.
    /// </summary>
    public IReadOnlyList<string>? Scope(string groupId) => groupId.Length == 0
        ? null
        : Groups.FirstOrDefault(group => group.Id == groupId)?.ProjectIds;
}
