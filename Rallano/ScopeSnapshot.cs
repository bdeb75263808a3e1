/*
 * Turns the core's scope JSON into a snapshot of default folders, project recents and favorites,
 * and saved knowledge folders. Parse reads each top-level property on its own, and a missing one
 * leaves an empty string or list. All three lists are filled through ScopeRows.Paths, which keeps
 * only objects carrying a non-empty string path.
 */
using System.Text.Json;

namespace Rallano;

/// <summary>
/// Scope Controls data that belongs to the active workspace: default locations,
/// project portfolio, and saved pieces of knowledge.
/// </summary>
sealed class ScopeSnapshot
{
    public string DefaultProjectFolder { get; init; } = "";
    public string DefaultKnowledgeFolder { get; init; } = "";

    public List<DiscoveryRow> ProjectRecents { get; init; } = new();
    public List<DiscoveryRow> ProjectFavorites { get; init; } = new();
    public List<ScopeKnowledgeRow> Knowledge { get; init; } = new();

    /// <summary>
    /// Blank input yields an empty snapshot without parsing; malformed JSON is left to
    /// JsonDocument.Parse to throw.
    /// </summary>
    public static ScopeSnapshot Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new ScopeSnapshot();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        return new ScopeSnapshot
        {
            DefaultProjectFolder = root.TryGetProperty("default_project_folder", out var pf) ? pf.GetString() ?? "" : "",
            DefaultKnowledgeFolder = root.TryGetProperty("default_knowledge_folder", out var kf) ? kf.GetString() ?? "" : "",
            ProjectRecents = root.TryGetProperty("project_recents", out var pr) ? DiscoveryRow.ParseArray(pr) : new List<DiscoveryRow>(),
            ProjectFavorites = root.TryGetProperty("project_favorites", out var pfv) ? DiscoveryRow.ParseArray(pfv) : new List<DiscoveryRow>(),
            Knowledge = root.TryGetProperty("knowledge", out var k) ? ScopeKnowledgeRow.ParseArray(k) : new List<ScopeKnowledgeRow>(),
        };
    }
}

/// <summary>A project folder in the recents or favourites list.</summary>
sealed class DiscoveryRow
{
    public string Path { get; init; } = "";

    public static List<DiscoveryRow> ParseArray(JsonElement array) =>
        ScopeRows.Paths(array).Select(path => new DiscoveryRow { Path = path }).ToList();
}

/// <summary>A saved knowledge folder.</summary>
sealed class ScopeKnowledgeRow
{
    public string Path { get; init; } = "";

    public static List<ScopeKnowledgeRow> ParseArray(JsonElement array) =>
        ScopeRows.Paths(array).Select(path => new ScopeKnowledgeRow { Path = path }).ToList();
}

/// <summary>
/// Shared by both row types so recents, favorites and knowledge apply the same filtering to their
/// entries.
/// </summary>
static class ScopeRows
{
    /// <summary>
    /// A non-array value gives no rows; objects without a string path are skipped.
    /// </summary>
    public static IEnumerable<string> Paths(JsonElement array)
    {
        if (array.ValueKind != JsonValueKind.Array) yield break;
        // Source order is kept and duplicate paths are not removed; a path that is empty, or not a
        // string, drops its row.
        foreach (var item in array.EnumerateArray())
            if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("path", out var path)
                && path.ValueKind == JsonValueKind.String && path.GetString() is { Length: > 0 } text)
                yield return text;
    }
}
