/*
 * Implements a modal picker: a full-size translucent Grid hosting a top-centered card with a
 * title, a filter box and a list. Show stores a provider, a pick callback and an optional close
 * callback. Refresh then asks the provider for items on every text change and rebuilds the rows.
 * Arrow keys in the filter box move the list selection while focus stays in the box. Enter,
 * double-tap or a click resolves an OverlayItem, and Complete passes it on after Dismiss clears
 * the session. Until Show runs, the overlay stays collapsed and Refresh does nothing.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Rallano;

/// <summary>Raycast/VS Code-style modal: a centered panel with one filter box and a keyboard-navigable list.
/// Backdrop dismisses; Esc closes; Up/Down moves; Enter/double-click picks.</summary>
internal sealed class WorkbenchOverlay : Grid
{
    private readonly TextBlock _title;
    private readonly TextBox _query;
    private readonly ListView _list;
    private readonly TextBlock _empty;
    private readonly Border _panel;
    /// <summary>
    /// Set by Show and cleared by Dismiss, so a null provider means no session is active.
    /// </summary>
    private Func<string, IReadOnlyList<OverlayItem>>? _provider;
    private Action<OverlayItem>? _chosen;
    private Action? _closed;
    /// <summary>
    /// Guards Dismiss so the close callback fires at most once per Show.
    /// </summary>
    private bool _open;

    public WorkbenchOverlay()
    {
        _title = Design.PaneTitle("");
        _query = Design.Field("");
        _list = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 360, Background = ThemeColors.Brush(ThemeColors.Transparent), BorderThickness = new Thickness(0) };
        _empty = Design.Caption("No matches.");
        Visibility = Visibility.Collapsed;
        // An alpha of 0xA0 out of 0xFF makes the backdrop about 63% opaque, so the content behind
        // it stays faintly visible.
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xA0, 0x0C, 0x0F, 0x12));
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        IsHitTestVisible = true;

        _query.PlaceholderText = "Type to filter…"; _query.FontSize = 14;
        _list.ItemTemplate = null; // set per item below via container; keep simple list
        _empty.Visibility = Visibility.Collapsed; _empty.Margin = new Thickness(0, 8, 0, 0);

        var body = new StackPanel { Spacing = 8, Children = { _title, Design.IconField(_query, "search"), _list, _empty } };
        _panel = Design.Card(body, new Thickness(16));
        _panel.Width = 560;
        _panel.MaxWidth = 720;
        _panel.HorizontalAlignment = HorizontalAlignment.Center;
        _panel.VerticalAlignment = VerticalAlignment.Top;
        _panel.Margin = new Thickness(0, 72, 0, 0);
        _panel.Background = ThemeColors.Brush(ThemeColors.Elevated);

        Children.Add(_panel);

        // Backdrop click dismisses.
        PointerPressed += (_, e) => { if (ReferenceEquals(e.OriginalSource, this)) Dismiss(); };

        // Every keystroke calls the provider again and rebuilds the whole list.
        _query.TextChanged += (_, _) => Refresh();
        _query.KeyDown += OnQueryKey;
        _list.KeyDown += OnListKey;
        _list.DoubleTapped += (_, _) => Accept();
        _list.ItemClick += (_, e) =>
        {
            // A click reports the ListViewItem's Content, whose Tag holds the OverlayItem as the
            // container's does; the direct cast covers a list filled with bare OverlayItem objects.
            var item = (e.ClickedItem as FrameworkElement)?.Tag as OverlayItem ?? e.ClickedItem as OverlayItem;
            if (item != null) Complete(item);
        };
        // ItemClick is raised only while this is enabled.
        _list.IsItemClickEnabled = true;

        // Covers Show being called before the control is in the visual tree, where the queued
        // focus call could miss.
        Loaded += (_, _) => { if (_open) _query.Focus(FocusState.Programmatic); };
    }

    public bool IsOpen => _open;

    public void Show(string title, string placeholder, Func<string, IReadOnlyList<OverlayItem>> provider, Action<OverlayItem> chosen, Action? closed = null)
    {
        _provider = provider;
        _chosen = chosen;
        _closed = closed;
        // The title is shown upper-cased, so "Go to file" appears as "GO TO FILE".
        _title.Text = title.ToUpperInvariant();
        _query.PlaceholderText = placeholder;
        _query.Text = "";
        _open = true;
        Visibility = Visibility.Visible;
        Refresh();
        // Focus is queued on the dispatcher rather than set directly, so it runs after the overlay
        // has been made visible.
        DispatcherQueue.TryEnqueue(() => _query.Focus(FocusState.Programmatic));
    }

    public void Dismiss()
    {
        // A repeated call returns here without touching callbacks.
        if (!_open) return;
        _open = false;
        Visibility = Visibility.Collapsed;
        _provider = null;
        _chosen = null;
        // The callback is copied and cleared before it is invoked, so a close handler that calls
        // Show again keeps its newly set callbacks.
        var closed = _closed;
        _closed = null;
        closed?.Invoke();
    }

    private void Refresh()
    {
        if (_provider == null) return;
        // Null text is passed to the provider as an empty string.
        var items = _provider(_query.Text ?? "");
        _list.Items.Clear();
        foreach (var item in items)
        {
            var primary = new TextBlock { Text = item.Title, FontSize = 13, Foreground = ThemeColors.Brush(ThemeColors.Text), TextTrimming = TextTrimming.CharacterEllipsis };
            var grid = new Grid { ColumnSpacing = 8, Tag = item };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var stack = new StackPanel { Spacing = 2 };
            stack.Children.Add(primary);
            if (!string.IsNullOrWhiteSpace(item.Subtitle))
                stack.Children.Add(new TextBlock { Text = item.Subtitle, FontSize = 11, Foreground = ThemeColors.Brush(ThemeColors.Muted), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(stack, 0);
            grid.Children.Add(stack);
            if (!string.IsNullOrWhiteSpace(item.Shortcut))
            {
                var sc = new TextBlock { Text = item.Shortcut, FontSize = 11, Foreground = ThemeColors.Brush(ThemeColors.Muted), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(sc, 1);
                grid.Children.Add(sc);
            }
            // Both the container and its content grid carry the item in Tag, so Accept and
            // ItemClick can each recover it.
            _list.Items.Add(new ListViewItem { Content = grid, Tag = item, Padding = new Thickness(8, 6, 8, 6), MinHeight = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch });
        }
        // The caption follows the provider's count, which matches the row count because one row is
        // added per item.
        _empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Preselecting the first row lets Enter pick the top match without any arrow key.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private void OnQueryKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape) { e.Handled = true; Dismiss(); return; }
        if (e.Key == VirtualKey.Enter) { e.Handled = true; Accept(); return; }
        if (e.Key == VirtualKey.Down && _list.Items.Count > 0)
        {
            e.Handled = true;
            // The index is clamped at the last row: with 3 rows and index 2, Down stays at 2, and
            // from -1 it moves to 0.
            _list.SelectedIndex = Math.Min(_list.SelectedIndex + 1, _list.Items.Count - 1);
            _list.ScrollIntoView(_list.SelectedItem);
            return;
        }
        if (e.Key == VirtualKey.Up && _list.Items.Count > 0)
        {
            e.Handled = true;
            // The index is clamped at 0, so Up on the first row, or from -1, lands on row 0.
            _list.SelectedIndex = Math.Max(_list.SelectedIndex - 1, 0);
            _list.ScrollIntoView(_list.SelectedItem);
        }
    }

    private void OnListKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape) { e.Handled = true; Dismiss(); return; }
        if (e.Key == VirtualKey.Enter) { e.Handled = true; Accept(); }
    }

    private void Accept()
    {
        var item = (_list.SelectedItem as ListViewItem)?.Tag as OverlayItem ?? _list.SelectedItem as OverlayItem;
        // With no selection but exactly one row, Enter still picks that row.
        if (item == null && _list.Items.Count == 1) item = (_list.Items[0] as ListViewItem)?.Tag as OverlayItem;
        if (item != null) Complete(item);
    }

    private void Complete(OverlayItem item)
    {
        // The callback is captured first because Dismiss nulls it. The close callback therefore
        // runs before the pick callback.
        var chosen = _chosen;
        Dismiss();
        chosen?.Invoke(item);
    }
}

/// <summary>
/// Holds the data for one row. The overlay reads Title, Subtitle and Shortcut and returns the whole
/// object to the pick callback.
/// </summary>
internal sealed class OverlayItem
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string? Shortcut { get; init; }
    public object? Tag { get; init; }

    /// <summary>
    /// Title "Open", Subtitle "file" and Shortcut "Ctrl+O" give "Open\nfile\tCtrl+O". Blank parts
    /// are left out.
    /// </summary>
    public override string ToString()
    {
        var s = Title;
        if (!string.IsNullOrWhiteSpace(Subtitle)) s += "\n" + Subtitle;
        if (!string.IsNullOrWhiteSpace(Shortcut)) s += "\t" + Shortcut;
        return s;
    }
}
