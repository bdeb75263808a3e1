/*
 * Shows the active project's status rows, Memory entries, a search-scope picker and a search box,
 * all rebuilt from JSON the host passes in. Apply parses that JSON into a ProjectSurfaceModel and
 * either collapses the panel, shows a "Select a project" prompt, or rebuilds every row when the
 * model is active. Pressing Enter in the search box raises SearchRequested with the query and
 * scope, and the host's reply goes to ShowSearch, which replaces only the Memory list. FocusSearch
 * and Apply share the _inactivePrompt flag, so a prompt requested while inactive survives later
 * inactive updates until an active model arrives.
 */
using System.Text.Json;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Rallano;

internal sealed class ProjectSurfacePanel : StackPanel
{
    private readonly TextBlock _title = new() { FontSize = 13, TextWrapping = TextWrapping.WrapWholeWords };
    private readonly StackPanel _lines = new() { Spacing = 2 };
    private readonly StackPanel _memory = new() { Spacing = 4 };
    private readonly ComboBox _scope = new() { Width = 168, Height = 28 };
    private readonly TextBox _search;
    /// <summary>
    /// Replaced by every Apply call, so ShowSearch reads the search-enabled flag from the latest
    /// model.
    /// </summary>
    private ProjectSurfaceModel _current = new();
    /// <summary>
    /// Set only by FocusSearch while inactive and cleared by the next active Apply; while set,
    /// inactive updates keep the prompt instead of collapsing the panel.
    /// </summary>
    private bool _inactivePrompt;
    public ProjectSurfaceModel Current => _current;
    /// <summary>
    /// Arguments are the query text, with null turned into an empty string, and the scope string
    /// returned by SelectedScope.
    /// </summary>
    public event Action<string, string>? SearchRequested;

    public ProjectSurfacePanel()
    {
        Spacing = 8;
        _title.Foreground = ThemeColors.Brush(ThemeColors.Text);
        _search = Design.Field("Search Memory");
        // These two items only hold until the first active Apply, when RefreshScopeChoices
        // rebuilds the list and may insert a group option.
        _scope.Items.Add(ScopeItem("Current Project", "project"));
        _scope.Items.Add(ScopeItem("Workspace", "workspace"));
        _scope.SelectedIndex = 0;
        _search.KeyDown += (_, args) =>
        {
            if (args.Key != VirtualKey.Enter) return;
            SearchRequested?.Invoke(_search.Text ?? "", SelectedScope());
            // Marking Enter handled keeps the key from being processed further once the search has
            // been raised.
            args.Handled = true;
        };
        Children.Add(_title); Children.Add(_lines); Children.Add(_memory);
        Children.Add(_scope); Children.Add(_search);
        // Puts the panel into the state Apply derives from absent input before any host data
        // arrives.
        Apply(null);
    }

    public void FocusSearch()
    {
        // A prompt must remain visible until a project is selected, but its disabled search field
        // cannot take activation. Focus only when search is actually usable.
        if (!_current.Active)
        {
            _inactivePrompt = true;
            Visibility = Visibility.Visible;
            _title.Text = "Select a project";
            _title.Foreground = ThemeColors.Brush(ThemeColors.Muted);
            _search.IsEnabled = false;
            return;
        }
        _search.Focus(FocusState.Programmatic);
    }

    public void Apply(string? json)
    {
        // Any exception from parsing falls back to a fresh model, so malformed JSON is handled
        // like an empty model instead of escaping to the caller.
        try { _current = ProjectSurfaceModel.Parse(json); } catch { _current = new(); }
        if (!_current.Active)
        {
            // Clearing here keeps rows from a previously active project from showing beside the
            // prompt.
            _lines.Children.Clear(); _memory.Children.Clear(); _search.IsEnabled = false;
            if (_inactivePrompt)
            {
                Visibility = Visibility.Visible;
                _title.Text = "Select a project";
                _title.Foreground = ThemeColors.Brush(ThemeColors.Muted);
            }
            else
            {
                Visibility = Visibility.Collapsed; _title.Text = "";
            }
            return;
        }
        _inactivePrompt = false;
        Visibility = Visibility.Visible;
        _title.Foreground = ThemeColors.Brush(ThemeColors.Text);
        _title.Text = string.IsNullOrWhiteSpace(_current.Project) ? "" : _current.Project;
        // Search can stay disabled even for an active project when the model turns Memory search
        // off.
        _search.IsEnabled = _current.MemorySearchEnabled;
        // Runs before the rows are built so the group option matches the current group selection
        // and the user's scope choice is carried over.
        RefreshScopeChoices();
        _lines.Children.Clear();
        foreach (var line in _current.Lines)
            if (line.Label is "Repository" or "Memory")
                _lines.Children.Add(StatusRow(line.Label, line.State));
        // Each environment adds four rows: its state, then authorization, configuration and access
        // depth.
        foreach (var environment in _current.Environments)
        {
            _lines.Children.Add(StatusRow(environment.Name, environment.State));
            _lines.Children.Add(StatusRow("Authorized", environment.Authorized ? "Yes" : "No"));
            _lines.Children.Add(StatusRow("Configured", environment.Configured ? "Yes" : "No"));
            // A depth is shown only when present and the state is not Unavailable; for example,
            // state "Ready" with an empty depth shows "Unavailable", which StatusRow colours as
            // needing attention.
            _lines.Children.Add(StatusRow("Access depth",
                environment.State == "Unavailable" || environment.AccessDepth.Length == 0
                    ? "Unavailable" : environment.AccessDepth));
        }
        ShowMemory(_current.Memory, "", _current.ShowEmptyMemoryCopy);
    }

    public void ShowSearch(string json)
    {
        try
        {
            var entries = ProjectSurfaceModel.ParseSearch(
                json, out var ok, out var message);
            // A provider-specific message may arrive with usable partial entries. Present every
            // useful result while retaining the concise provider failure.
            var partial = ok ? message : "";
            // Exactly one of partial and failure keeps the message, so concatenating them yields
            // the single caption; for example, ok false with "timeout" shows "timeout" above any
            // entries that came back.
            var failure = ok ? "" : message;
            // The empty-list text appears only for a successful, message-free search that returned
            // nothing while search is enabled.
            ShowMemory(entries, partial + failure, ok && entries.Count == 0
                && message.Length == 0 && _current.MemorySearchEnabled);
        }
        catch
        {
            // Any exception while parsing or rendering the result leaves only the "Memory
            // unavailable" caption, with the empty-list text suppressed.
            ShowMemory(Array.Empty<ProjectMemoryEntry>(), "Memory unavailable", false);
        }
    }

    private void ShowMemory(IReadOnlyList<ProjectMemoryEntry> entries, string message,
        bool allowEmptyCopy)
    {
        _memory.Children.Clear();
        if (message.Length > 0) _memory.Children.Add(Design.Caption(message));
        if (entries.Count == 0)
        {
            // A caption already explains an empty list, so the empty-list text is skipped whenever
            // a message is present.
            if (allowEmptyCopy && message.Length == 0)
                _memory.Children.Add(Design.Caption("No Memory entries."));
            return;
        }
        foreach (var entry in entries)
        {
            // An entry without a title falls back to its kind.
            var title = string.IsNullOrWhiteSpace(entry.Title) ? entry.Kind : entry.Title;
            var panel = new StackPanel { Spacing = 0 };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 12,
                Foreground = ThemeColors.Brush(ThemeColors.Text), TextTrimming = TextTrimming.CharacterEllipsis });
            // Blank parts are dropped before joining; for example, kind "note", no date and
            // project "Alpha" give "note · Alpha".
            var meta = string.Join(" · ", new[] { entry.Kind, entry.CreatedAt, entry.Project }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
            if (meta.Length > 0) panel.Children.Add(Design.Caption(meta));
            if (!string.IsNullOrWhiteSpace(entry.Summary)) panel.Children.Add(Design.Caption(entry.Summary));
            _memory.Children.Add(panel);
        }
    }

    private static ComboBoxItem ScopeItem(string label, string scope) => new() { Content = label, Tag = scope };

    private string SelectedScope() =>
        MemorySearchScope.OrDefault((_scope.SelectedItem as ComboBoxItem)?.Tag as string);

    private void RefreshScopeChoices()
    {
        // Captured before Items.Clear, because clearing the list drops the current selection.
        var selected = SelectedScope();
        var hasGroup = MemorySearchScope.SelectedGroupId.Length > 0;
        _scope.Items.Clear(); _scope.Items.Add(ScopeItem("Current Project", "project"));
        if (hasGroup) _scope.Items.Add(ScopeItem("Current Group", "group"));
        _scope.Items.Add(ScopeItem("Workspace", "workspace"));
        // Defaults to the first item when the previous scope is no longer offered; for example, a
        // "group" choice becomes "project" once the group option disappears.
        var index = 0;
        for (var i = 0; i < _scope.Items.Count; i++)
            if ((_scope.Items[i] as ComboBoxItem)?.Tag as string == selected) index = i;
        _scope.SelectedIndex = index;
    }

    private static Grid StatusRow(string label, string state)
    {
        var grid = new Grid { MinHeight = 28 };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // The label takes the remaining width and the state column sizes to its text, so states
        // line up at the right edge.
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var labelText = new TextBlock { Text = label, FontSize = 12,
            Foreground = ThemeColors.Brush(ThemeColors.Muted), VerticalAlignment = VerticalAlignment.Center };
        var stateText = new TextBlock { Text = state, FontSize = 12,
            Foreground = Attention(state) ? ThemeColors.Brush(ThemeColors.Amber) : ThemeColors.Brush(ThemeColors.Text),
            VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(stateText, 1);
        grid.Children.Add(labelText); grid.Children.Add(stateText);
        return grid;
    }

    /// <summary>
    /// States in this list are drawn in amber; any other state uses the normal text colour.
    /// </summary>
    private static bool Attention(string state) => state is "Access required" or "Unavailable"
        or "Missing" or "Not configured" or "Degraded";
}
