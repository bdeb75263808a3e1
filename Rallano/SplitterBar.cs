using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Rallano.Theme;
using Windows.UI;

namespace Rallano;

/// <summary>
/// 4px draggable divider with an accent hairline, colored via the themed brushes.
///
/// StatusOverlay is an ABOVE-children canvas placed over the divider for brief, non-interactive
/// indicators. It never participates in hit testing.
/// </summary>
internal sealed class SplitterBar : Grid
{
    public bool Horizontal { get; }
    internal Canvas StatusOverlay { get; }

    public SplitterBar(bool horizontal = false)
    {
        var overlay = new Canvas
        {
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        StatusOverlay = overlay;
        Horizontal = horizontal;
        // NaN leaves the long axis unsized so the bar stretches along it, while the short axis
        // stays fixed at 4px.
        Width = horizontal ? double.NaN : 4;
        Height = horizontal ? 4 : double.NaN;
        MinWidth = horizontal ? 0 : 4;
        MinHeight = horizontal ? 4 : 0;
        // A transparent rather than null background makes the whole 4px strip hit-testable, not
        // just the 2px hairline.
        Background = ThemeColors.Brush(ThemeColors.Transparent);
        Children.Add(new Border
        {
            Width = horizontal ? double.NaN : 2,
            Height = horizontal ? 2 : double.NaN,
            HorizontalAlignment = horizontal ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            VerticalAlignment = horizontal ? VerticalAlignment.Top : VerticalAlignment.Stretch,
            Background = ThemeColors.Brush(ThemeColors.Border),
            IsHitTestVisible = false
        });
        // Added after the hairline so the overlay draws above it, since later Grid children render
        // on top.
        Children.Add(StatusOverlay);
        // The resize cursor follows the drag axis: north-south for a horizontal bar, west-east for
        // a vertical one.
        ProtectedCursor = InputSystemCursor.Create(horizontal ? InputSystemCursorShape.SizeNorthSouth : InputSystemCursorShape.SizeWestEast);
    }
}
