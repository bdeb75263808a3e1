/*
 * Collects a query and its options, serialises them into a JSON command for
 * NativeCore.ProjectSearchJson, runs that call on the thread pool, and fills a list with file
 * header rows, each followed by one row per hit. Pressing Enter in the query box starts
 * RunSearchAsync, and clicking a hit row raises HitActivated with that hit's path and line. The
 * shared _cts lets each new search cancel the previous one, together with
 * NativeCore.ProjectSearchCancel, and a search whose token was cancelled drops its results when it
 * resumes. A folder set by FocusQuery replaces the project roots for every later search until
 * FocusQuery is called again.
 */
using System.Text.Json;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Rallano;

/// <summary>
/// Project content search (filter + list) for the sidebar. Runs the native
/// project search off the UI thread and lists the hits grouped by file.
/// </summary>
internal sealed class SearchPane : UserControl {
    private readonly TextBox _query;
    private readonly CheckBox _regex;
    private readonly CheckBox _case;
    private readonly CheckBox _word;
    private readonly TextBox _include;
    private readonly TextBox _exclude;
    private readonly ListView _results;
    private readonly TextBlock _status;
    /// <summary>
    /// Holds the source for the most recent search. It is replaced by each search that gets past
    /// the empty-query check and cancelled by the next one.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Every FocusQuery call overwrites this, so calling FocusQuery without a folder goes back to
    /// searching all project roots.
    /// </summary>
    private string? _folderOverride;

    public event Action<string, int>? HitActivated;

    public SearchPane() {
        _query = Design.Field("Search");
        _regex = new CheckBox { Content = "Regex", VerticalAlignment = VerticalAlignment.Center };
        _case = new CheckBox { Content = "Match case", VerticalAlignment = VerticalAlignment.Center };
        _word = new CheckBox { Content = "Whole word", VerticalAlignment = VerticalAlignment.Center };
        _include = Design.Field("Include (e.g. *.ts)");
        _exclude = Design.Field("Exclude glob");
        _results = new ListView { SelectionMode = ListViewSelectionMode.Single };
        _status = Design.Caption("Enter a query to search project roots.");

        Background = ThemeColors.Brush(ThemeColors.Panel);
        Grid panel = new() { Padding = Design.PanePad, RowSpacing = 8 };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        TextBlock header = new() {
            Text = "SEARCH",
            FontSize = 12,
            Foreground = ThemeColors.Brush(ThemeColors.Secondary),
        };
        Grid.SetRow(header, 0);
        panel.Children.Add(header);

        _query.KeyDown += OnQueryKeyDown;
        Grid.SetRow(_query, 1);
        panel.Children.Add(_query);

        StackPanel checks = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        checks.Children.Add(_regex);
        checks.Children.Add(_case);
        checks.Children.Add(_word);
        Grid.SetRow(checks, 2);
        panel.Children.Add(checks);

        Grid filters = new() { ColumnSpacing = 8 };
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_include, 0);
        Grid.SetColumn(_exclude, 1);
        filters.Children.Add(_include);
        filters.Children.Add(_exclude);
        Grid.SetRow(filters, 3);
        panel.Children.Add(filters);

        Grid resultsWrap = new() { RowSpacing = 4 };
        resultsWrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        resultsWrap.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_status, 0);
        resultsWrap.Children.Add(_status);
        _results.IsItemClickEnabled = true;
        _results.ItemClick += OnResultClick;
        Grid.SetRow(_results, 1);
        resultsWrap.Children.Add(_results);
        Grid.SetRow(resultsWrap, 4);
        panel.Children.Add(resultsWrap);

        Content = panel;
    }

    /// <summary>Focus the query field, optionally seeding the query text and a folder to search.</summary>
    public void FocusQuery(string? seed = null, string? folderOverride = null) {
        _folderOverride = folderOverride;
        // A blank seed keeps whatever query is already typed.
        if (!string.IsNullOrWhiteSpace(seed)) _query.Text = seed;
        _query.Focus(FocusState.Programmatic);
    }

    public async Task RunSearchAsync() {
        string query = _query.Text?.Trim() ?? "";
        // An empty query clears the list without cancelling a search that is already in flight.
        if (query.Length == 0) {
            _status.Text = "Enter a query to search project roots.";
            _results.Items.Clear();
            return;
        }
        // Cancels both the managed token and the native search, so an earlier run neither keeps
        // its results nor posts them over this one.
        _cts?.Cancel();
        NativeCore.ProjectSearchCancel();
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        _status.Text = "Searching…";
        _results.Items.Clear();
        // With no override, every project root is searched; with an override such as C:\Repo, only
        // that one folder is searched.
        List<string> roots = string.IsNullOrWhiteSpace(_folderOverride)
            ? ProjectFiles.RootPaths()
            : new List<string> { _folderOverride! };
        if (roots.Count == 0) {
            _status.Text = "No project roots to search.";
            return;
        }
        // The anonymous object gives snake_case keys that match its property names. Unchecked or
        // indeterminate boxes send false, and results are capped at 500 hits.
        string command = JsonSerializer.Serialize(new {
            query = query,
            is_regex = _regex.IsChecked == true,
            match_case = _case.IsChecked == true,
            whole_word = _word.IsChecked == true,
            include = _include.Text?.Trim() ?? "",
            exclude = _exclude.Text?.Trim() ?? "",
            roots = roots,
            max_results = 500,
        });
        string? json = null;
        try {
            // The token only stops Task.Run from starting the call if it was cancelled first; the
            // token does not interrupt a native call that is already running.
            json = await Task.Run(() => NativeCore.ProjectSearchJson(command), token);
        } catch (OperationCanceledException) {
            return;
        } catch (Exception ex) {
            _status.Text = ex.Message;
            return;
        }
        // A newer search cancelled this one while it was awaiting, so its results are discarded
        // rather than mixed into the newer list.
        if (token.IsCancellationRequested) return;
        // The list is cleared again after the await so that it holds rows from this search alone.
        _results.Items.Clear();
        if (string.IsNullOrWhiteSpace(json)) {
            _status.Text = "No response from search.";
            return;
        }
        try {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A missing ok property counts as success. Only an explicit false shows the error
            // text, or Search failed when no error text is given.
            if (root.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind == JsonValueKind.False) {
                _status.Text = root.TryGetProperty("error", out JsonElement err) ? err.GetString() ?? "Search failed" : "Search failed";
                return;
            }
            // A missing or non-array hits property is treated as no hits, which leads to No
            // matches.
            List<JsonElement> hits = root.TryGetProperty("hits", out JsonElement hitsElement) && hitsElement.ValueKind == JsonValueKind.Array
                ? hitsElement.EnumerateArray().ToList()
                : new List<JsonElement>();
            string? currentPath = null;
            foreach (JsonElement hit in hits) {
                string path = hit.TryGetProperty("path", out JsonElement pe) ? pe.GetString() ?? "" : "";
                int line = hit.TryGetProperty("line", out JsonElement le) && le.ValueKind == JsonValueKind.Number && le.TryGetInt32(out int ln) ? ln : 1;
                string preview = hit.TryGetProperty("preview", out JsonElement pve) ? pve.GetString() ?? "" : "";
                // A header row is added whenever the path differs from the previous hit's path,
                // compared case-insensitively, so hits for a.cs, a.cs, b.cs give two headers. A
                // file whose hits are not consecutive gets a header for each run.
                if (!string.Equals(currentPath, path, StringComparison.OrdinalIgnoreCase)) {
                    currentPath = path;
                    // The header is disabled so it cannot be clicked or selected, and it carries
                    // no SearchHit tag.
                    _results.Items.Add(new ListViewItem { Content = path, IsEnabled = false, Foreground = ThemeColors.Brush(ThemeColors.Amber) });
                }
                _results.Items.Add(new ListViewItem {
                    Content = new TextBlock { Text = $"  {line}: {preview}", Tag = new SearchHit(path, line) },
                    Foreground = ThemeColors.Brush(ThemeColors.Text),
                });
            }
            // With 500 hits and truncated true, the status reads 500+ matches (truncated).
            bool truncated = root.TryGetProperty("truncated", out JsonElement te) && te.ValueKind == JsonValueKind.True;
            if (hits.Count == 0) {
                _status.Text = "No matches.";
            } else if (truncated) {
                _status.Text = $"{hits.Count}+ matches (truncated)";
            } else {
                _status.Text = $"{hits.Count} matches";
            }
        } catch (Exception ex) {
            _status.Text = ex.Message;
        }
    }

    private void OnQueryKeyDown(object sender, KeyRoutedEventArgs e) {
        if (e.Key == VirtualKey.Enter) {
            // Marking Enter as handled stops it from being processed further. The search task is
            // not awaited; RunSearchAsync's own handlers catch errors from the native call and
            // from parsing.
            e.Handled = true;
            _ = RunSearchAsync();
        }
    }

    private void OnResultClick(object sender, ItemClickEventArgs e) {
        // A ListViewItem reports its Content as the clicked item, so the hit rides on the row's
        // text; file header items have no SearchHit tag, so clicks on them are ignored.
        if (e.ClickedItem is not FrameworkElement { Tag: SearchHit hit }) return;
        HitActivated?.Invoke(hit.Path, hit.Line);
    }

    /// <summary>
    /// Holds the path and line that HitActivated receives when a hit row is clicked.
    /// </summary>
    private sealed record SearchHit(string Path, int Line);
}
