/*
 * Keeps weak references to long-lived shell elements and repaints them with the theme's app
 * background and subtle border brushes. Track registers an element and paints it at once, and
 * ApplyCurrent repaints every element still alive. The weak references let tracked elements be
 * collected, and dead entries are pruned under the list's lock on each call.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Rallano.Theme;

/// <summary>
/// Registers the long-lived bottom Terminal shell so theme changes reach it.
/// </summary>
internal static class TerminalChromeAdapter
{
    private static readonly List<WeakReference<FrameworkElement>> Chrome = new();

    public static void Track(FrameworkElement element)
    {
        lock (Chrome)
        {
            Chrome.RemoveAll(w => !w.TryGetTarget(out _));
            Chrome.Add(new WeakReference<FrameworkElement>(element));
        }

        ApplyTo(element);
    }

    public static void ApplyCurrent()
    {
        lock (Chrome)
        {
            Chrome.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var weak in Chrome.ToArray())
            {
                if (weak.TryGetTarget(out var el))
                {
                    ApplyTo(el);
                }
            }
        }
    }

    private static void ApplyTo(FrameworkElement element)
    {
        var bg = ThemeColors.Brush(ThemeColors.AppBg);
        var border = ThemeColors.Brush(ThemeColors.BorderSubtle);
        if (element is Border b)
        {
            b.Background = bg;
            // A Border with no left or top thickness keeps its BorderBrush and only gets the
            // background; elements that are none of Border, Panel or Control are left unchanged.
            if (b.BorderThickness.Left > 0 || b.BorderThickness.Top > 0)
            {
                b.BorderBrush = border;
            }
            return;
        }

        if (element is Panel p)
        {
            p.Background = bg;
            return;
        }

        if (element is Control c)
        {
            c.Background = bg;
        }
    }
}
