/*
 * Computes WCAG contrast ratios between pairs of the theme's colors and reports each pair below
 * its minimum as a readable message. Body and editor text need 4.5, while muted text, the caret,
 * status and accent colors need 3.0. An empty list means every pair passed.
 */
using Windows.UI;

namespace Rallano.Theme;

/// <summary>
/// WCAG-style checks for custom themes. Failures are warnings, not hard blocks.
/// </summary>
internal static class ThemeContrastValidator
{
    public static IReadOnlyList<string> Validate(ThemeDefinition theme)
    {
        var c = theme.Colors;
        var issues = new List<string>();

        Check("PrimaryForeground vs AppBackground", c.Text, c.AppBg, 4.5);
        Check("PrimaryForeground vs PanelBackground", c.Text, c.Panel, 4.5);
        Check("MutedForeground vs PanelBackground", c.Muted, c.Panel, 3.0);
        Check("EditorForeground vs EditorBackground", c.EditorForeground, c.EditorBackground, 4.5);
        Check("EditorCaret vs EditorBackground", c.EditorCaret, c.EditorBackground, 3.0);
        Check("StatusOk vs AppBackground", c.StatusOk, c.AppBg, 3.0);
        Check("StatusDanger vs AppBackground", c.StatusDanger, c.AppBg, 3.0);
        Check("AccentPrimary vs AppBackground", c.AccentPrimary, c.AppBg, 3.0);

        return issues;

        void Check(string label, Color fg, Color bg, double minRatio = 4.5)
        {
            var ratio = ContrastRatio(fg, bg);
            if (ratio < minRatio)
            {
                issues.Add($"{label}: contrast {ratio:0.00} < {minRatio:0.0} (fg {Hex(fg)} on {Hex(bg)})");
            }
        }
    }

    /// <summary>
    /// The ratio runs from 1 for equal luminance up to 21 for white against black, since (1 + 0.05)
    /// / (0 + 0.05) = 21; argument order does not matter because the lighter value is always the
    /// numerator.
    /// </summary>
    public static double ContrastRatio(Color a, Color b)
    {
        var la = RelativeLuminance(a);
        var lb = RelativeLuminance(b);
        var lighter = Math.Max(la, lb);
        var darker = Math.Min(la, lb);
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// Linearizes each sRGB channel, then takes the weighted sum; e.g. #777777 gives about 0.184
    /// per channel and luminance 0.184, so against white (1.05) / (0.234) ≈ 4.48, just failing a
    /// 4.5 check.
    /// </summary>
    private static double RelativeLuminance(Color c)
    {
        static double Chan(byte v)
        {
            var x = v / 255.0;
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Chan(c.R) + 0.7152 * Chan(c.G) + 0.0722 * Chan(c.B);
    }

    /// <summary>
    /// Alpha is left out of the text.
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
}
