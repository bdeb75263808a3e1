/*
 * Draws a small centered card announcing an update, with a title, an optional percentage line, and
 * Update Now or Retry plus Later buttons. Bind redraws the card from an UpdateSnapshot each time
 * it is called. The buttons only raise UpdateNowClicked or LaterClicked, leaving the actual work
 * to whoever subscribes. UpdatePhase and UpdateSnapshot carry the state the caller passes in.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Rallano.Updates;

/// <summary>Compact in-app notice for available / in-progress updates.</summary>
internal sealed class UpdateNoticeView : UserControl
{
    /// <summary>
    /// These are built once in the constructor and reused by every Bind; only their text,
    /// visibility and children change.
    /// </summary>
    private readonly TextBlock _title;
    private readonly TextBlock _progress;
    private readonly StackPanel _actions;

    /// <summary>
    /// Retry in the failed phase also raises UpdateNowClicked, so a subscriber handles a first
    /// attempt and a retry the same way.
    /// </summary>
    public event EventHandler? UpdateNowClicked;
    public event EventHandler? LaterClicked;

    public UpdateNoticeView()
    {
        _title = new TextBlock { FontSize = 13, Foreground = ThemeColors.Brush(ThemeColors.Text), VerticalAlignment = VerticalAlignment.Center };
        _progress = new TextBlock { FontSize = 12, Foreground = ThemeColors.Brush(ThemeColors.Secondary), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };

        var card = new Border
        {
            Background = ThemeColors.Brush(ThemeColors.Panel),
            BorderBrush = ThemeColors.Brush(ThemeColors.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 0, 0),
            MaxWidth = 520
        };
        var grid = new Grid();
        // The star column gives the text all the width left over after the auto-sized button
        // column, within the card's 520 maximum.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(_title);
        left.Children.Add(_progress);
        Grid.SetColumn(left, 0);
        Grid.SetColumn(_actions, 1);
        grid.Children.Add(left);
        grid.Children.Add(_actions);
        card.Child = grid;
        Content = card;
        // The control stays hidden until Bind is called with show set to true.
        Visibility = Visibility.Collapsed;
    }

    public void Bind(UpdateSnapshot snapshot, bool show)
    {
        // Hiding leaves the last title and buttons in place; they are replaced on the next visible
        // Bind.
        if (!show)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        Visibility = Visibility.Visible;
        // Buttons are rebuilt on every visible call, so clearing first keeps repeated Binds from
        // stacking duplicates.
        _actions.Children.Clear();

        switch (snapshot.Phase)
        {
            case UpdatePhase.Downloading:
                _title.Text = string.IsNullOrWhiteSpace(snapshot.LatestVersion)
                    ? "Downloading update…"
                    : $"Downloading Rallano {snapshot.LatestVersion}…";
                _progress.Visibility = Visibility.Visible;
                // DownloadProgress is a fraction, so 0.456 shows as "46%"; a null value leaves the
                // line visible but empty.
                _progress.Text = snapshot.DownloadProgress is { } p ? $"{(int)Math.Round(p * 100)}%" : "";
                break;

            case UpdatePhase.ReadyToInstall:
                // This phase has no version fallback; the version text is inserted as given.
                _title.Text = $"Rallano {snapshot.LatestVersion} is ready to install.";
                _progress.Visibility = Visibility.Collapsed;
                _actions.Children.Add(Design.PrimaryButton("Update Now", () => UpdateNowClicked?.Invoke(this, EventArgs.Empty), 28));
                _actions.Children.Add(Design.GhostButton("Later", () => LaterClicked?.Invoke(this, EventArgs.Empty), 28));
                break;

            case UpdatePhase.Failed:
                // A null Error falls back to a generic message, but an empty one is shown as is.
                _title.Text = snapshot.Error ?? "Update failed.";
                _progress.Visibility = Visibility.Collapsed;
                _actions.Children.Add(Design.PrimaryButton("Retry", () => UpdateNowClicked?.Invoke(this, EventArgs.Empty), 28));
                _actions.Children.Add(Design.GhostButton("Later", () => LaterClicked?.Invoke(this, EventArgs.Empty), 28));
                break;

            // Available, and any other phase value, lands here.
            default:
                _title.Text = string.IsNullOrWhiteSpace(snapshot.LatestVersion)
                    ? "An update is available."
                    : $"Rallano {snapshot.LatestVersion} is available.";
                _progress.Visibility = Visibility.Collapsed;
                _actions.Children.Add(Design.PrimaryButton("Update Now", () => UpdateNowClicked?.Invoke(this, EventArgs.Empty), 28));
                _actions.Children.Add(Design.GhostButton("Later", () => LaterClicked?.Invoke(this, EventArgs.Empty), 28));
                break;
        }
    }
}

internal enum UpdatePhase { Available, Downloading, ReadyToInstall, Failed }

/// <summary>Where an update stands; DownloadProgress is a fraction from 0 to 1.</summary>
internal sealed record UpdateSnapshot(UpdatePhase Phase, string? LatestVersion, double? DownloadProgress = null, string? Error = null);
