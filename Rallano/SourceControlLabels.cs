/*
 * Builds the display strings for the source-control view: pull and push captions with counts,
 * section titles with totals, a per-repository status row and a diff header. Zero or negative
 * counts are left out.
 */
using System.Collections.Generic;
using System.IO;

namespace Rallano;

internal static class SourceControlLabels
{
    public static string Pull(int behind) => behind <= 0 ? "Pull" : $"Pull {behind}";

    public static string Push(int ahead) => ahead <= 0 ? "Push" : $"Push {ahead}";

    public static string Section(string title, int count) => $"{title} ({count})";

    public static string Repository(string name, int local, int ahead, int behind)
    {
        // A repository with no local, incoming or outgoing changes shows a check mark instead of
        // counts.
        if (local <= 0 && ahead <= 0 && behind <= 0)
            return name + "      ✓";
        var parts = new List<string>();
        if (local > 0) parts.Add($"{local} local");
        if (behind > 0) parts.Add($"↓{behind}");
        if (ahead > 0) parts.Add($"↑{ahead}");
        // For example, local 2, ahead 1 and behind 3 gives the name followed by "2 local · ↓3 ·
        // ↑1".
        return name + "      " + string.Join(" · ", parts);
    }

    public static string DiffHeader(string path, bool staged)
    {
        // A blank path falls back to "file", and only the last path segment is shown.
        var name = Path.GetFileName(string.IsNullOrWhiteSpace(path) ? "file" : path);
        var mode = staged ? "Staged" : "Working Tree";
        return name + " — Changes\nHEAD ↔ " + mode + "\n\n";
    }
}
