/*
 * Keeps workbench commands keyed by id and turns them into overlay items for the command picker.
 * Add replaces any entry with the same id, and Filter matches, gates, sorts and caps that list on
 * every call.
 */
namespace Rallano;

internal sealed record WorkbenchCommand(string Id, string Title, string Category, string? Shortcut = null, Func<bool>? CanRun = null);

/// <summary>VS Code Ctrl+Shift+P: one searchable command surface.</summary>
internal sealed class CommandCatalog
{
    private readonly List<WorkbenchCommand> _commands = [];

    public void Clear() => _commands.Clear();

    public void Add(string id, string title, string category, string? shortcut = null, Func<bool>? canRun = null)
    {
        // Removing first keeps ids unique; a re-added command moves to the end of the list, which
        // the later sort hides.
        _commands.RemoveAll(c => c.Id == id);
        _commands.Add(new WorkbenchCommand(id, title, category, shortcut, canRun));
    }

    public IReadOnlyList<OverlayItem> Filter(string? query)
    {
        var q = (query ?? "").Trim();
        IEnumerable<WorkbenchCommand> source = _commands;
        if (q.Length > 0)
            source = _commands.Where(c =>
                c.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                c.Category.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                c.Id.Contains(q, StringComparison.OrdinalIgnoreCase));

        // CanRun is evaluated on every Filter call, and null counts as runnable; sorting runs
        // before Take, so the first 50 by category then title are kept.
        return source
            .Where(c => c.CanRun?.Invoke() ?? true)
            .OrderBy(c => c.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Title, StringComparer.OrdinalIgnoreCase)
            .Take(50)
            .Select(c => new OverlayItem
            {
                Id = c.Id,
                Title = c.Title,
                Subtitle = c.Category,
                Shortcut = c.Shortcut,
                Tag = c,
            })
            .ToList();
    }
}
