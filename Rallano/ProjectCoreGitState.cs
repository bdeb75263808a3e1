/*
 * Reduces free-form git status text to a one-letter label with a numeric priority, alongside a row
 * record for a changed path.
 */
namespace Rallano;

sealed record GitChangeRow(
    string RelativePath,
    string StatusLabel,
    string FullPath);

sealed record GitPathState(string Label, int Priority)
{
    /// <summary>
    /// The keywords are tested in a fixed order and the first hit wins. For example, "renamed,
    /// deleted" gives D with priority 5. Unmatched text, including null or empty, gives M with
    /// priority 2.
    /// </summary>
    public static GitPathState From(string status)
    {
        var normalized = (status ?? "").ToLowerInvariant();
        if (normalized.Contains("conflict", StringComparison.Ordinal))
        {
            return new GitPathState("!", 6);
        }
        if (normalized.Contains("deleted", StringComparison.Ordinal))
        {
            return new GitPathState("D", 5);
        }
        if (normalized.Contains("renamed", StringComparison.Ordinal))
        {
            return new GitPathState("R", 4);
        }
        if (normalized.Contains("added", StringComparison.Ordinal) ||
            normalized.Contains("untracked", StringComparison.Ordinal))
        {
            return new GitPathState("A", 3);
        }
        return new GitPathState("M", 2);
    }
}
