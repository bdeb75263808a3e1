/*
 * Keeps an ordered list of project root paths in which index 0 is the primary root, and provides
 * helpers that check a reordering, move one root to the front, and map changed files to the roots
 * they belong to. Paths are compared without regard to case. Before matching, they are trimmed,
 * switched to the platform separator and stripped of trailing separators. ChangingRoots reports
 * nothing unless its busy flag is set.
 */
namespace Rallano;

static class FilesRootState
{
    /// <summary>
    /// Accepts a reorder only if it contains the same project exactly once.
    /// </summary>
    public static bool TryAcceptOrder(
        IReadOnlyList<string> current,
        IEnumerable<string> candidate,
        out List<string> accepted)
    {
        // Blank entries are dropped and duplicates that differ only in case are collapsed, so a
        // candidate listing one root twice shrinks and then fails the count check. The out list is
        // assigned even when the method returns false.
        accepted = candidate
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (accepted.Count != current.Count)
        {
            return false;
        }

        var currentSet = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase);
        // With equal counts, every accepted entry must be in current. For example, current [A, B]
        // and candidate [b, a] gives true, and the accepted order keeps the candidate's casing.
        return accepted.All(currentSet.Contains);
    }

    public static List<string> MakePrimary(IReadOnlyList<string> roots, string path)
    {
        var result = roots.ToList();
        var index = result.FindIndex(root => string.Equals(root, path, StringComparison.OrdinalIgnoreCase));
        // An index of -1 (path not found) or 0 (already primary) returns an unchanged copy, so the
        // caller always receives a new list.
        if (index <= 0)
        {
            return result;
        }
        var selected = result[index];
        result.RemoveAt(index);
        result.Insert(0, selected);
        return result;
    }

    public static HashSet<string> ChangingRoots(
        IReadOnlyList<string> roots,
        IEnumerable<string> changedFiles,
        bool busy)
    {
        var changing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!busy || roots.Count == 0 || changedFiles is null)
        {
            return changing;
        }

        foreach (var raw in changedFiles)
        {
            var file = Normalize(raw);
            if (file.Length == 0)
            {
                continue;
            }
            // An absolute path is added under every root that contains it, so nested roots can
            // each be marked.
            if (Path.IsPathFullyQualified(file))
            {
                foreach (var root in roots)
                {
                    if (Contains(root, file))
                    {
                        changing.Add(root);
                    }
                }
                continue;
            }

            // A relative path is matched by its first segment against each root's folder name. For
            // "app/src/x.cs" with roots "C:\w\app" and "D:\lib", only the first root matches. With
            // zero or several matches, the primary root roots[0] is marked instead.
            var first = file.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            var matches = roots
                .Where(root => string.Equals(Leaf(root), first, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count == 1)
            {
                changing.Add(matches[0]);
            }
            else
            {
                changing.Add(roots[0]);
            }
        }
        return changing;
    }

    public static string Role(int index) => index == 0 ? "primary" : "root";

    static bool Contains(string root, string path)
    {
        var normalizedRoot = Normalize(root).TrimEnd(Path.DirectorySeparatorChar);
        // Appending the separator stops "C:\proj" from counting as a container of "C:\project\a".
        return string.Equals(normalizedRoot, path, StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    static string Leaf(string path) => Path.GetFileName(Normalize(path).TrimEnd(Path.DirectorySeparatorChar));

    /// <summary>
    /// Null is treated as empty, and converting alternate separators first lets the split and
    /// prefix checks rely on a single separator.
    /// </summary>
    static string Normalize(string? path) => (path ?? "").Trim()
        .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
        .TrimEnd(Path.DirectorySeparatorChar);
}
