/*
 * Classifies items by a scope string ("global" or "project") and a project id against a normalized
 * list of open roots. OpenRoots builds that list, and the other checks consult it. Every
 * comparison ignores case.
 */
namespace Rallano;

internal static class VaultInventory
{
    public static List<string> OpenRoots(IEnumerable<string> roots)
    {
        // A null input gives an empty list. Null entries become empty and are dropped, along with
        // dot-prefixed names. Case-only duplicates keep their first occurrence, e.g. ["A", "a",
        // ".x", null] gives ["A"].
        return (roots ?? Array.Empty<string>())
            .Select(n => n ?? "")
            .Where(n => n.Length > 0 && !n.StartsWith('.'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool IsGlobal(string? scope)
        => string.Equals(scope, "global", StringComparison.OrdinalIgnoreCase);

    public static bool IsOrphan(string? scope, string? projectId, IReadOnlyList<string> openRoots)
    {
        // Only project-scoped items can be orphans; a missing id, or one absent from the open
        // roots, makes them orphaned.
        if (!string.Equals(scope, "project", StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.IsNullOrEmpty(projectId))
            return true;
        return !openRoots.Contains(projectId, StringComparer.OrdinalIgnoreCase);
    }

    public static bool IsVisibleReference(string? scope, string? projectId, IReadOnlyList<string> openRoots)
        => IsGlobal(scope) ||
           (string.Equals(scope, "project", StringComparison.OrdinalIgnoreCase) &&
            openRoots.Contains(projectId!, StringComparer.OrdinalIgnoreCase));

    public static bool MatchesTab(string tab, string? scope, string? projectId, IReadOnlyList<string> openRoots)
    {
        // The "global" tab takes only global items; any other tab name is matched as a project id.
        if (string.Equals(tab, "global", StringComparison.OrdinalIgnoreCase))
            return IsGlobal(scope);
        return string.Equals(scope, "project", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(projectId, tab, StringComparison.OrdinalIgnoreCase);
    }

    public static string ProjectIdForTab(string tab, IEnumerable<(string Id, string? RootPath)> projects)
    {
        // Returns the root path of the first project whose id matches the tab, skipping blank
        // paths; empty when nothing matches.
        foreach (var (id, rootPath) in projects ?? Array.Empty<(string Id, string? RootPath)>())
        {
            if (string.IsNullOrWhiteSpace(rootPath))
                continue;
            if (string.Equals(id, tab, StringComparison.OrdinalIgnoreCase))
                return rootPath;
        }
        return "";
    }
}
