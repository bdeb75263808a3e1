/*
 * Builds the two Safe Guard surfaces: a compact banner that stays collapsed until Show fills in
 * its counts, and a report tree built on demand from a scan's open findings. The banner raises
 * ViewReportClicked and DismissClicked for its host to act on, and it hides itself on dismissal
 * before the host is told. SafeGuardReviewView.Build groups the findings by file, FileGroup
 * renders each file, and Pattern renders each rule match inside that file, so the tree runs
 * folder, file, pattern. The report receives its rescan and open-file actions as delegates and
 * keeps no state of its own.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Rallano;

internal sealed class SafeGuardNoticeView : UserControl
{
    /// <summary>
    /// A single text block that each Show call rewrites; the buttons beside it never change.
    /// </summary>
    private readonly TextBlock _message;

    public event EventHandler? ViewReportClicked;
    public event EventHandler? DismissClicked;

    public SafeGuardNoticeView()
    {
        _message = new TextBlock { FontSize = 13, Foreground = ThemeColors.Brush(ThemeColors.Text),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(Design.PrimaryButton("View report", () => ViewReportClicked?.Invoke(this, EventArgs.Empty)));
        actions.Children.Add(Design.GhostButton("Dismiss", () =>
        {
            // Collapsing before raising DismissClicked means the banner is already hidden when
            // handlers run, and only another Show call makes it visible again.
            Visibility = Visibility.Collapsed;
            DismissClicked?.Invoke(this, EventArgs.Empty);
        }));
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(_message); Grid.SetColumn(actions, 1); grid.Children.Add(actions);
        Content = new Border { Background = ThemeColors.Brush(ThemeColors.Panel),
            BorderBrush = ThemeColors.Brush(ThemeColors.Border), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 620,
            Child = grid };
        // Starts hidden, so the banner appears only after Show supplies counts.
        Visibility = Visibility.Collapsed;
    }

    public void Show(int folders, int files)
    {
        // The folder count picks the wording: Show(1, 1) gives in 1 file., Show(1, 4) gives in 4
        // files., and Show(3, 5) gives in 5 files across 3 folders.; any folder count other than
        // 1, zero included, takes the second form.
        _message.Text = folders == 1
            ? $"Safe Guard found possible secret exposure in {files} file{(files == 1 ? "" : "s")}."
            : $"Safe Guard found possible secret exposure in {files} files across {folders} folders.";
        Visibility = Visibility.Visible;
    }
}

// Native review/action surface for exactly the explicit narrow scan's current findings.
internal static class SafeGuardReviewView
{
    public static FrameworkElement Build(string folder, SafeGuardScan scan, Action rescan,
        Action<SafeGuardFinding> openFile)
    {
        var root = new StackPanel { Spacing = 8, Padding = new Thickness(12, 8, 12, 8) };
        root.Background = ThemeColors.Brush(ThemeColors.Elevated);
        // Trimming trailing separators lets C:\Repo\ yield Repo; a path that trims to nothing,
        // such as /, leaves an empty name, and the heading then falls back to the full folder
        // string.
        var name = Path.GetFileName(folder.TrimEnd('\\', '/'));
        if (string.IsNullOrWhiteSpace(name)) name = folder;
        // The heading counts file groups, not individual findings, and only open findings are
        // grouped.
        var files = SafeGuardScan.Group(scan.OpenFindings);
        root.Children.Add(new TextBlock { Text = $"{name} · {files.Count} file{(files.Count == 1 ? "" : "s")}",
            FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = ThemeColors.Brush(ThemeColors.Text), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(Design.Caption("Safe Guard found explicit secret-like material. This report is informational; choose any action appropriate for your project."));
        root.Children.Add(Design.GhostButton("Scan again", rescan));
        foreach (var file in files) root.Children.Add(FileGroup(file, openFile));
        return root;
    }

    private static FrameworkElement FileGroup(SafeGuardFileGroup file, Action<SafeGuardFinding> openFile)
    {
        var panel = new StackPanel { Spacing = 6 };
        // Forward slashes are converted first so that a path like src/app/.env yields .env on
        // Windows too; when this name differs from the stored path, the full path is added as a
        // caption below it.
        var fileName = Path.GetFileName(file.Path.Replace('/', Path.DirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(fileName)) fileName = file.Path;
        panel.Children.Add(new TextBlock { Text = fileName, FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = ThemeColors.Brush(ThemeColors.Text) });
        if (!string.Equals(fileName, file.Path, StringComparison.OrdinalIgnoreCase))
            panel.Children.Add(Design.Caption(file.Path));
        foreach (var pattern in file.Patterns) panel.Children.Add(Pattern(pattern, openFile));
        return panel;
    }

    private static FrameworkElement Pattern(SafeGuardPatternGroup pattern, Action<SafeGuardFinding> openFile)
    {
        var panel = new StackPanel { Spacing = 4, Margin = new Thickness(12, 0, 0, 4) };
        // Only the exact, case-sensitive severity CRITICAL gets the danger colour; every other
        // value uses the accent colour.
        var severityColor = pattern.Severity == "CRITICAL" ? ThemeColors.Danger : ThemeColors.AccentPrimary;
        var count = pattern.Count == 1 ? "1 instance" : $"{pattern.Count} instances";
        panel.Children.Add(new TextBlock { Text = $"{pattern.Severity}  ·  {pattern.RuleName}  ·  {count}",
            FontSize = 11, Foreground = ThemeColors.Brush(severityColor), TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(pattern.RedactedPreview))
            panel.Children.Add(new TextBlock { Text = pattern.RedactedPreview,
                FontFamily = new FontFamily("Cascadia Mono"), FontSize = 11,
                Foreground = ThemeColors.Brush(ThemeColors.Secondary), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(Design.Caption(string.IsNullOrWhiteSpace(pattern.Explanation)
            ? "A deterministic local detector found explicit secret-like material." : pattern.Explanation));
        // This indexes the first finding, so each pattern group must hold at least one. The button
        // opens that first finding only, and a line of 0 or less drops the line number from its
        // label.
        var sample = pattern.Findings[0];
        panel.Children.Add(Design.GhostButton(sample.Line > 0 ? $"Open file at line {sample.Line}" : "Open file",
            () => openFile(sample)));
        return panel;
    }
}
