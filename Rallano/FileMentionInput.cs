/*
 * Turns a RichEditBox into a composer that offers completions for tokens starting with @, $, # or
 * / and colours recognised mentions. Every text or selection change goes through Schedule.
 * Schedule waits 180 ms, runs lookups one at a time through a gate shared by all instances,
 * repaints highlights and fills the suggestion list. A revision counter drops any run that a newer
 * change has overtaken. ShowItems records the text, token start, caret and kind the menu was built
 * for, and Accept only replaces text while the editor still matches that record; the code here
 * builds the Suggestion border and toggles its visibility, and the host places it.
 */
using System.Text.RegularExpressions;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Rallano;

// Rich text entry with sigil-triggered completions and mention highlighting.
internal sealed class FileMentionInput : RichEditBox
{
    private static readonly FontFamily FontAwesome =
        new Microsoft.UI.Xaml.Media.FontFamily("ms-appx:///Assets/fonts/fa-solid-900.ttf#Font Awesome 6 Free Solid");

    /// <summary>
    /// Appended right after a skill name; only /name tokens followed by this character are coloured
    /// as resolved skills.
    /// </summary>
    internal const string ResolvedSkillMarker = "\u2063";
    /// <summary>
    /// Static, so lookups from every instance of the editor run one at a time.
    /// </summary>
    private static readonly SemaphoreSlim LookupGate = new SemaphoreSlim(1, 1);
    internal const string SkillCompletionIcon = "\uF0AD";
    /// <summary>
    /// True while HighlightResolved changes character formats, so the change notifications this
    /// causes don't start another lookup.
    /// </summary>
    private bool _formatting;
    /// <summary>
    /// Bumped by each Schedule run and by unloading; a run whose captured value no longer matches
    /// has been overtaken and stops.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Text, caret and selection length last seen by Schedule; null forces the next run to proceed.
    /// </summary>
    private (string Text, int Start, int Length)? _observed;
    private List<ComposerCompletion> _items = new List<ComposerCompletion>();
    /// <summary>
    /// Index of the highlighted row, -1 when the menu is empty.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// Text, token start, caret and kind the current menu was built for; Accept refuses when the
    /// editor no longer matches.
    /// </summary>
    private (string Text, int Start, int Caret, string Kind)? _pending;
    private readonly ListView _list;
    public Border Suggestion { get; }
    /// <summary>
    /// Called with a kind ("file", "vault", "connection" or "skill") and a query; it also serves
    /// file queries when FileLookup is null.
    /// </summary>
    internal Func<string, string, Task<ComposerCompletion[]>>? Lookup { get; set; }
    /// <summary>
    /// Maps a file name to the full paths it matches, which decide both the file suggestions and
    /// which mentions turn amber.
    /// </summary>
    internal Func<string, Task<string[]>>? FileLookup { get; set; }
    public FileMentionInput()
    {
        _list = new ListView { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.Single, MaxHeight = 280 };
        _list.SelectionChanged += List_SelectionChanged;
        _list.ItemClick += Suggestion_ItemClick;
        Suggestion = new Border
        {
            Child = _list,
            Background = ThemeColors.Brush(ThemeColors.Elevated),
            BorderBrush = ThemeColors.Brush(ThemeColors.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Visibility = Visibility.Collapsed
        };
        // Two TextChanged handlers are registered in this order; the second clears _observed
        // before scheduling, so an edit always starts a fresh run, and the first run is cancelled
        // by the revision this second run bumps.
        TextChanged += Text_TextChanged;
        TextChanged += RichEditBox_TextChanged;
        SelectionChanged += Text_SelectionChanged;
        Unloaded += RichEditBox_Unloaded;
    }
    public string Text
    {
        // The document reports paragraph breaks as '\r' and ends with one extra '\r'; the getter
        // drops that last one and turns the rest into '\n', so "a\rb\r" reads as "a\nb".
        get
        {
            Document.GetText(TextGetOptions.NoHidden, out var rich);
            return (rich.EndsWith('\r') ? rich[..^1] : rich).Replace('\r', '\n');
        }
        // Reverse of the getter: "a\r\nb" and "a\nb" both become "a\rb\r".
        set => Document.SetText(TextSetOptions.None,
            value.Replace("\r\n", "\r").Replace('\n', '\r') + "\r");
    }
    public int SelectionStart
    {
        get => Document.Selection.StartPosition;
        // Collapses the selection to a caret at the given position.
        set => Document.Selection.SetRange(value, value);
    }
    public int SelectionLength
    {
        get => Document.Selection.EndPosition - Document.Selection.StartPosition;
    }
    internal bool AcceptSuggestion(bool explicitSkillSelection = false)
    {
        // Nothing is accepted over a non-empty selection; when no row is highlighted the first
        // item is used.
        if (_items.Count == 0 || SelectionLength != 0) return false;
        var item = _index >= 0 && _index < _items.Count ? _items[_index] : _items[0];
        return Accept(item, explicitSkillSelection);
    }
    private bool Accept(ComposerCompletion item, bool explicitSkillSelection = false)
    {
        // The snapshot check stops a menu built for older text or for another caret position from
        // overwriting the current text.
        if (_pending is not { } pending || Text != pending.Text || SelectionStart != pending.Caret)
            return false;
        // Slash skills are mouse-only: Enter still sends the typed /command.
        if (pending.Kind == "skill" && !explicitSkillSelection) return false;
        // The trailing space ends the token, so the following Schedule finds no token at the caret
        // and leaves the menu closed.
        var insertion = item.Insert + " ";
        // Replaces from the sigil to the caret; for "see @rea" with the caret at 8 the range is
        // 4..8, and picking a file yields see @"docs/readme.md" followed by a space.
        Document.Selection.SetRange(pending.Start, pending.Caret);
        Document.Selection.Text = insertion;
        SelectionStart = pending.Start + insertion.Length;
        HideSuggestion();
        // Re-runs scheduling so the new mention gets looked up and highlighted.
        Schedule();
        return true;
    }
    internal void InsertMention(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var normalized = path.Replace('\\', '/');
        // Paths are always quoted so that spaces stay inside one mention; backslashes have already
        // become forward slashes.
        var insertion = "@\"" + normalized + "\" ";
        var text = Text;
        var start = SelectionStart;
        // A space is prepended only when inserting at a caret right after a non-space character,
        // e.g. "see" followed by the caret gives see @"a/b.txt".
        if (SelectionLength == 0 && start > 0 && start <= text.Length && !char.IsWhiteSpace(text[start - 1]))
            insertion = " " + insertion;
        // Replaces any selected text with the mention.
        Document.Selection.Text = insertion;
        SelectionStart = Document.Selection.EndPosition;
        HideSuggestion();
        // Focus returns to the editor because the menu only appears while it is focused.
        Focus(FocusState.Programmatic);
        Schedule();
    }
    private void HideSuggestion()
    {
        // Clearing _pending makes every later Accept fail until a new menu is shown.
        _items = new List<ComposerCompletion>(); _index = -1; _pending = null;
        _list.Items.Clear();
        Suggestion.Visibility = Visibility.Collapsed;
    }
    private void ShowItems(List<ComposerCompletion> items, string text, int start, int caret, string kind)
    {
        // The first row is preselected, so accepting without navigation takes it.
        _items = items; _index = items.Count > 0 ? 0 : -1;
        _pending = (text, start, caret, kind);
        _list.Items.Clear();
        foreach (var item in items) _list.Items.Add(BuildRow(item, kind));
        if (_index >= 0) _list.SelectedIndex = _index;
        Suggestion.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private static FrameworkElement BuildRow(ComposerCompletion item, string kind)
    {
        var grid = new Grid
        {
            Padding = new Thickness(10, 6, 10, 6),
            ColumnSpacing = 10,
            Tag = item
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Skill rows get a third column for the icon.
        if (kind == "skill")
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = item.Label,
            FontSize = 13,
            Foreground = ThemeColors.Brush(ThemeColors.Text),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        var detail = new TextBlock
        {
            Text = item.Detail,
            FontSize = 12,
            Foreground = ThemeColors.Brush(ThemeColors.Muted),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 220
        };
        Grid.SetColumn(detail, 1);
        grid.Children.Add(detail);
        if (kind == "skill")
        {
            var icon = new FontIcon
            {
                FontFamily = FontAwesome,
                FontSize = 12,
                Glyph = SkillCompletionIcon,
                Foreground = ThemeColors.Brush(ThemeColors.Muted),
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 2);
            grid.Children.Add(icon);
        }
        return grid;
    }
    private async void Schedule()
    {
        if (_formatting) return;
        // Skip notifications that leave text and selection unchanged; rescheduling would
        // cancel a valid suggestion before it can be accepted.
        var current = (Text, SelectionStart, SelectionLength);
        if (_observed is { } observed && observed.Text == current.Text
            && observed.Start == current.Item2 && observed.Length == current.Item3)
            return;
        _observed = current;
        // The captured revision lets every later await detect that a newer run or an unload has
        // superseded this one.
        var revision = ++_revision;
        // The menu is hidden at once and only returns if this run survives to the end.
        HideSuggestion();
        // Text and caret are captured now, so all matching and the final staleness check use the
        // same snapshot.
        string text = Text;
        int caret = SelectionStart;
        int selLen = SelectionLength;
        try
        {
            // A change within these 180 ms bumps _revision and this run stops here.
            await Task.Delay(180);
            if (revision != _revision || !IsLoaded) return;

            // Quoted file mentions such as @"src/app.cs" at the start of the text or after
            // whitespace; group 1 is the path.
            var fileMentions = Regex.Matches(text, "(?<!\\S)@\"([^\"\\r\\n]+)\"")
                .Cast<Match>().ToArray();

            string prefix = text[..Math.Clamp(caret, 0, text.Length)];
            // Finds a sigil-led token that ends at the caret and begins the text or follows
            // whitespace: the prefix "ask #db" gives sigil '#' and query "db", while "a@b" does
            // not match.
            var match = Regex.Match(prefix, @"(?<!\S)([@$#/])([^\s]*)$");
            // A caret is only "complete" once the token has a terminating boundary.
            bool complete = selLen == 0 && match.Success && (caret == text.Length || char.IsWhiteSpace(text[caret]));
            string kind = "", query = "";
            if (complete)
            {
                kind = match.Groups[1].Value[0] switch
                {
                    '@' => "file", '$' => "vault", '#' => "connection", '/' => "skill", _ => ""
                };
                query = match.Groups[2].Value;
                // A half-typed quoted mention such as @"rea is searched as rea.
                if (kind == "file" && query.StartsWith('"')) query = query.TrimStart('"');
            }
            string lookupQuery = CatalogQuery(kind, query);

            // Collects the file names of all existing mentions plus the query being typed, without
            // case-sensitive duplicates; for open @"src/App.cs" and @ma the queries are App.cs and
            // ma.
            var fileQueries = fileMentions
                .Select(m => System.IO.Path.GetFileName(m.Groups[1].Value.Replace('/', '\\')))
                .Concat(kind == "file" && complete ? new[] { lookupQuery } : Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var fileHits = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            var menu = Array.Empty<ComposerCompletion>();
            // The gate is released in finally, so a failing lookup still frees it for other
            // editors.
            await LookupGate.WaitAsync();
            try
            {
                // Rechecked after waiting, since a newer run may have started while this one
                // queued.
                if (revision != _revision) return;
                foreach (var q in fileQueries)
                    fileHits[q] = FileLookup is not null
                        ? await FileLookup(q)
                        : (await Lookup!("file", q))
                            .Select(r => r.Detail.Length > 0 ? r.Detail : r.Insert.TrimStart('@').Trim('"'))
                            .ToArray();
                if (complete && kind.Length > 0 && kind != "file")
                {
                    menu = await Lookup!(kind, lookupQuery);
                }
                else if (complete && kind == "file")
                {
                    // File completions reuse the hits already fetched for lookupQuery: file name
                    // as label, forward-slash path as detail, quoted @ mention as insert.
                    var valuesForName = fileHits.GetValueOrDefault(lookupQuery) ?? Array.Empty<string>();
                    menu = valuesForName.Select(p => new ComposerCompletion(
                        System.IO.Path.GetFileName(p.Replace('/', '\\')),
                        p.Replace('\\', '/'),
                        "@\"" + p.Replace('\\', '/') + "\"")).ToArray();
                }
            }
            finally { LookupGate.Release(); }

            // Coalesced request: a stale lookup must not paint the current editor.
            if (revision != _revision || Text != text || SelectionStart != caret || !IsLoaded) return;
            // Highlighting runs even without a complete token, so mentions elsewhere in the text
            // are still coloured.
            HighlightResolved(text, fileMentions, fileHits);
            // Only a focused editor with a complete token may surface the menu.
            if (!complete || FocusState == FocusState.Unfocused || kind.Length == 0) return;
            // Sorted by Rank, then by shorter label first, and capped at 40 rows.
            var items = menu.OrderBy(c => Rank(c, lookupQuery)).ThenBy(c => c.Label.Length)
                .Take(40).ToList();
            // match.Index is the sigil position, which Accept later uses as the start of the
            // replacement.
            ShowItems(items, text, match.Index, caret, kind);
        }
        catch
        {
            // Any failure in lookup or formatting hides the menu, but only if this run is still
            // current.
            if (revision == _revision) HideSuggestion();
        }
    }
    private void HighlightResolved(string text, Match[] fileMentions,
        Dictionary<string, string[]> fileHits)
    {
        void Amber(int start, int end) =>
            Document.GetRange(start, end).CharacterFormat.ForegroundColor = ThemeColors.Amber;
        try
        {
            // Set for the whole repaint so the change events it triggers are ignored by Schedule.
            _formatting = true;
            var color = ThemeColors.Text;
            // Everything is reset to the normal colour first, so tokens that no longer resolve
            // lose their amber.
            Document.GetRange(0, text.Length).CharacterFormat.ForegroundColor = color;
            foreach (Match m in fileMentions)
            {
                var path = m.Groups[1].Value;
                var name = System.IO.Path.GetFileName(path.Replace('/', '\\'));
                // A mention turns amber only if its full path is among the hits for its file name;
                // the comparison ignores case and treats both slash kinds alike.
                if (fileHits.TryGetValue(name, out var hits) && hits.Any(p =>
                        string.Equals(p.Replace('\\', '/'), path.Replace('\\', '/'),
                            StringComparison.OrdinalIgnoreCase)))
                    Amber(m.Index, m.Index + m.Length);
            }
            // $ tokens with an optional qualifier before a colon, e.g. $prod:api_key, are coloured
            // by shape alone, with no lookup.
            foreach (Match m in Regex.Matches(text,
                "(?<!\\S)\\$(?:[A-Za-z0-9_.-]+:)?[A-Za-z0-9_-]+"))
                Amber(m.Index, m.Index + m.Length);
            // Terminal aliases may contain spaces, so match their whole quoted form.
            foreach (Match m in Regex.Matches(text,
                "(?<!\\S)#terminal:(?:\"[^\"\\r\\n]+\"|[A-Za-z0-9_-]+)"))
                Amber(m.Index, m.Index + m.Length);
            // Any other #word is coloured too; this also repaints the #terminal part of forms
            // matched above.
            foreach (Match m in Regex.Matches(text, "(?<!\\S)#[A-Za-z0-9_-]+"))
                Amber(m.Index, m.Index + m.Length);
            // Only names followed by the marker are coloured, so a plain typed /command stays
            // uncoloured.
            foreach (Match m in Regex.Matches(text, "(?<!\\S)/[A-Za-z0-9_-]+" + ResolvedSkillMarker))
                Amber(m.Index, m.Index + m.Length);
            // With no selection, the caret's format is reset so the next typed characters are not
            // amber.
            if (SelectionLength == 0) Document.Selection.CharacterFormat.ForegroundColor = color;
        }
        finally { _formatting = false; }
    }
    // A category name typed after its sigil lists the whole catalog instead of filtering by that word.
    private static string CatalogQuery(string kind, string query)
    {
        // Matching ignores case; any other word, or these words after another sigil, is kept as
        // the query.
        if (kind == "connection" && query.Equals("connections", StringComparison.OrdinalIgnoreCase)
            || kind == "skill" && query.Equals("skills", StringComparison.OrdinalIgnoreCase)
            || kind == "file" && query.Equals("mentions", StringComparison.OrdinalIgnoreCase))
            return "";
        return query;
    }
    /// <summary>
    /// Lower ranks sort first: for query "read", "Read" ranks 0 and "readme.md" ranks 1; an empty
    /// query gives every non-empty label rank 1, leaving the order to label length.
    /// </summary>
    private static int Rank(ComposerCompletion c, string query) =>
        string.Equals(c.Label, query, StringComparison.OrdinalIgnoreCase) ? 0 :
        c.Label.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 1 :
        c.Insert.Contains(query, StringComparison.OrdinalIgnoreCase) ? 2 : 3;

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the list reports index -1, which is ignored so _index is not overwritten.
        if (_list.SelectedIndex >= 0) _index = _list.SelectedIndex;
    }
    private void Suggestion_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Rows are the Grids from BuildRow, whose Tag holds the completion; a click counts as an
        // explicit choice, so skills can be accepted this way.
        if (e.ClickedItem is FrameworkElement { Tag: ComposerCompletion item })
            Accept(item, explicitSkillSelection: true);
        else if (_index >= 0 && _index < _items.Count)
            Accept(_items[_index], explicitSkillSelection: true);
    }
    private void Text_TextChanged(object sender, RoutedEventArgs e) => Schedule();
    private void Text_SelectionChanged(object sender, RoutedEventArgs e) => Schedule();
    private void RichEditBox_TextChanged(object sender, RoutedEventArgs e)
    {
        _observed = null;
        Schedule();
    }
    // Invalidate pending lookups; every lookup continuation also rechecks IsLoaded.
    private void RichEditBox_Unloaded(object sender, RoutedEventArgs e)
    {
        _revision++;
        HideSuggestion();
    }
    private void ResetAfterClear(object sender, RoutedEventArgs e)
    {
        _revision++;
        HideSuggestion();
    }
}
