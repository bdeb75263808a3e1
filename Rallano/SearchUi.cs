/*
 * Builds a find-and-replace panel and turns its query and toggle states into a compiled regular
 * expression, which is then used to replace text and to locate and preview matching lines.
 * SearchFields owns the controls and reports their state as SearchOptions, which
 * SearchText.Pattern consumes.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;

namespace Rallano;

internal sealed class SearchFields
{
    public StackPanel Content { get; }

    public TextBox Query { get; } = Design.Field("Find");

    public TextBox Replacement { get; } = Design.Field("Replace with");

    public ToggleButton MatchCase { get; } = Toggle("Aa", "Match case");

    public ToggleButton WholeWord { get; } = Toggle("ab|", "Match whole word");

    public ToggleButton RegularExpression { get; } = Toggle(".*", "Use regular expression");

    public SearchFields(bool showReplacement)
    {
        Query.Header = "Find";
        Replacement.Header = "Replace with";
        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        options.Children.Add(MatchCase);
        options.Children.Add(WholeWord);
        options.Children.Add(RegularExpression);
        Content = new StackPanel { Spacing = 8 };
        Content.Children.Add(Design.IconField(Query, "search"));
        // The replacement box exists either way, but it appears in the panel only when
        // showReplacement is true.
        if (showReplacement)
            Content.Children.Add(Design.IconField(Replacement, "replace"));
        Content.Children.Add(options);
    }

    public SearchOptions Options =>
        new(MatchCase.IsChecked == true, WholeWord.IsChecked == true, RegularExpression.IsChecked == true);

    private static ToggleButton Toggle(string label, string tooltip)
    {
        var button = new ToggleButton { Content = label, MinWidth = 38, MinHeight = 32, Padding = new Thickness(8, 2, 8, 2) };
        ToolTipService.SetToolTip(button, tooltip);
        AutomationProperties.SetName(button, tooltip);
        return button;
    }
}

internal static class SearchText
{
    public static Regex Pattern(string query, SearchOptions options)
    {
        // Outside regex mode the query is escaped, so characters such as . or * match literally.
        string source = options.RegularExpression ? query : Regex.Escape(query);
        if (options.WholeWord)
        {
            // Lookarounds are used instead of \b, so a match may not touch a letter, digit or
            // underscore even when the query begins or ends with punctuation.
            const string BoundaryBefore = @"(?<![\p{L}\p{N}_])";
            const string BoundaryAfter = @"(?![\p{L}\p{N}_])";
            source = $"{BoundaryBefore}(?:{source}){BoundaryAfter}";
        }
        RegexOptions flags = RegexOptions.Multiline | RegexOptions.CultureInvariant;
        if (!options.MatchCase) flags |= RegexOptions.IgnoreCase;
        // A match that runs longer than two seconds throws RegexMatchTimeoutException instead of
        // hanging.
        return new(source, flags, TimeSpan.FromSeconds(2));
    }

    public static string Replace(Regex pattern, string input, string replacement, bool regexReplacement)
    {
        // The evaluator inserts the replacement verbatim, so $1 or $$ are not treated as
        // substitutions.
        if (!regexReplacement)
            return pattern.Replace(input, _ => replacement);
        return pattern.Replace(input, replacement);
    }

    public static int LineNumber(string text, int index)
    {
        int line = 1;
        // Counts the newlines before index, so for "a\nb" at index 2 the result is 2; an index
        // past the end gives the last line.
        for (int i = 0; i < index && i < text.Length; i++)
            if (text[i] == '\n') line++;
        return line;
    }

    public static string LinePreview(string text, int index)
    {
        // Starts just after the previous newline; for "ab\ncd" at index 4, the start is 3 and the
        // end is 5, giving "cd".
        int start = index <= 0 ? 0 : text.LastIndexOf('\n', index - 1) + 1;
        int end = text.IndexOf('\n', index);
        if (end < 0) end = text.Length;
        return text[start..end].Trim().Replace("\t", "  ");
    }
}
