/*
 * Exposes the active skin's palette as static color properties, each read from ThemeManager.Colors
 * on every access, so nothing is cached here. Several names are aliases that share one skin entry.
 * Brush turns any of these colors into a SolidColorBrush through ThemeManager.BrushFor.
 */
using Microsoft.UI.Xaml.Media;
using Rallano.Theme;

namespace Rallano;

/// <summary>Ambient palette + brush accessors, resolved from the active skin.</summary>
internal static class ThemeColors
{
    /// <summary>
    /// Expression-bodied properties are evaluated at each call, so a color read after the skin
    /// changes reflects the new skin, while a value stored earlier by a caller does not.
    /// </summary>
    public static Windows.UI.Color AppBg => ThemeManager.Colors.AppBg;
    public static Windows.UI.Color Panel => ThemeManager.Colors.Panel;
    public static Windows.UI.Color Surface => ThemeManager.Colors.Surface;
    public static Windows.UI.Color Input => ThemeManager.Colors.Input;
    public static Windows.UI.Color Elevated => ThemeManager.Colors.Elevated;
    public static Windows.UI.Color Border => ThemeManager.Colors.Border;
    public static Windows.UI.Color BorderSubtle => ThemeManager.Colors.BorderSubtle;
    public static Windows.UI.Color Text => ThemeManager.Colors.Text;
    public static Windows.UI.Color Secondary => ThemeManager.Colors.Secondary;
    public static Windows.UI.Color Muted => ThemeManager.Colors.Muted;
    public static Windows.UI.Color Transparent => ThemeManager.Colors.Transparent;

    /// <summary>Background accent (buttons, highlights).</summary>
    public static Windows.UI.Color Amber => ThemeManager.Colors.AccentPrimary;
    /// <summary>Subtle accent tint.</summary>
    public static Windows.UI.Color AmberDim => ThemeManager.Colors.AmberDim;
    /// <summary>Legible text on the accent background.</summary>
    public static Windows.UI.Color OnAmber => ThemeManager.Colors.OnAccent;
    /// <summary>Stronger accent highlight.</summary>
    public static Windows.UI.Color OnAccentBright => ThemeManager.Colors.OnAccentBright;

    // Workbench semantic accents.
    public static Windows.UI.Color AccentPrimary => ThemeManager.Colors.AccentPrimary;
    public static Windows.UI.Color AccentSecondary => ThemeManager.Colors.AccentSecondary;
    /// <summary>
    /// Teal reads the same entry as AccentSecondary, and Amber above reads AccentPrimary, so
    /// changing either skin entry moves both names at once.
    /// </summary>
    public static Windows.UI.Color Teal => ThemeManager.Colors.AccentSecondary;  // legacy alias → secondary
    /// <summary>
    /// Status colors come from the skin's Status entries under shorter names.
    /// </summary>
    public static Windows.UI.Color Attention => ThemeManager.Colors.StatusAttention;
    public static Windows.UI.Color Ok => ThemeManager.Colors.StatusOk;
    public static Windows.UI.Color Danger => ThemeManager.Colors.StatusDanger;
    public static Windows.UI.Color Paused => ThemeManager.Colors.StatusPaused;

    /// <summary>
    /// Brush creation is delegated entirely to ThemeManager.BrushFor, so callers receive whatever
    /// brush it returns for the given color.
    /// </summary>
    public static SolidColorBrush Brush(Windows.UI.Color c) => ThemeManager.BrushFor(c);
}
