namespace Rallano;

/// <summary>
/// Pane tree rows list <em>child directories</em> of a location, while archive tabs use
/// <see cref="TreeListingRefresh.TryGetArchiveFolderNavTarget"/> and
/// <see cref="M:Rallano.ExplorerPane+ExplorerTreePane.MyComputer.RefreshArchiveNavTargetFolders"/>.
/// For filesystem ops, pick the <strong>parent directory</strong> of the affected path — never use
/// "whatever folder is selected in the tree," which may be unrelated to the file operation.
/// Multi-target ops return every distinct parent so each containing folder gets a refresh.
/// </summary>
internal static class TreeDirectoryRefresh
{
    public static string Normalize(string path)
    {
        string p = (path ?? "").Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        if (p.Length == 0)
            return "";

        try
        {
            // Only rooted paths are expanded. A relative path keeps its text, because expanding it
            // would resolve against the process working directory.
            if (Path.IsPathFullyQualified(p))
                p = Path.GetFullPath(p);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException)
        {
            // A path that can't be expanded counts as empty, so callers skip it instead of
            // catching.
            return "";
        }

        // Keep drive roots ("C:\") intact; otherwise trim a trailing separator.
        if (p.Length == 3 && p[1] == ':' && p[2] == Path.DirectorySeparatorChar)
            return p;
        // Trimming makes "C:\a\" and "C:\a" compare equal in the distinct and prefix checks.
        return p.TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// The directory whose listing should be refreshed after <paramref name="fullPath"/> changes
    /// — always the <em>parent</em> of that path. Returns null for an empty path or a drive root
    /// (which has no sensible "parent" to refresh).
    /// </summary>
    public static string? ListingDirectory(string fullPath)
    {
        string full = Normalize(fullPath);
        if (full.Length == 0)
            return null;

        string? parent;
        try
        {
            parent = Path.GetDirectoryName(full);
        }
        catch (ArgumentException)
        {
            return null;
        }

        // GetDirectoryName returns null for a root such as "C:\", so a root never gets a listing
        // directory.
        if (string.IsNullOrWhiteSpace(parent))
            return null;
        string normalizedParent = Normalize(parent!);
        return normalizedParent.Length > 0 ? normalizedParent : null;
    }

    /// <summary>
    /// Distinct parent directories for a single op. Always uses the parent — the tree rows list
    /// child directories, so refreshing the parent is what picks up the change.
    /// </summary>
    public static IReadOnlyList<string> ListingDirectories(string path, string? oldPath)
    {
        var parents = new List<string>();
        Add(path);
        Add(oldPath);
        return parents;

        void Add(string? candidate)
        {
            // A null oldPath reaches Normalize, which maps null to "", so the call returns null
            // and nothing is added.
            string? dir = ListingDirectory(candidate!);
            if (dir == null)
                return;
            // Case-insensitive match, so a rename that only changes case adds the parent once.
            if (parents.Any(existing => string.Equals(existing, dir, StringComparison.OrdinalIgnoreCase)))
                return;
            parents.Add(dir);
        }
    }

    /// <summary>
    /// Reduce a set of watch-root candidates to non-overlapping, normalized directory roots.
    /// A <see cref="FileSystemWatcher"/> already covers all of its subtree, so a path inside
    /// another candidate is dropped rather than watched on its own.
    /// </summary>
    public static List<string> WatchRoots(IEnumerable<string> paths)
    {
        // Normalize first so alternate separators and trailing slashes don't defeat Distinct.
        var normalized = paths
            .Select(Normalize)
            .Where(path => path.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Drop any path that sits under another candidate. The separator is appended so "C:\Foo"
        // does not swallow "C:\FooBar". A drive root already ends in one, so "C:\" covers
        // "C:\Foo".
        return normalized
            .Where(path => !normalized.Any(other =>
                !string.Equals(path, other, StringComparison.OrdinalIgnoreCase)
                && path.StartsWith(
                    other.EndsWith(Path.DirectorySeparatorChar) ? other : other + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }
}
