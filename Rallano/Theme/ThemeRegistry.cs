/*
 * Holds the built-in themes in a dictionary filled once by its static initializer, with an ordered
 * id list for pickers and a lookup that returns null for an unknown id. One theme is registered.
 * Its colours are written as 0xRRGGBB literals and turned into opaque colours by Rgb, while
 * typography, spacing and geometry take their types' default values. ThemeManager falls back to
 * DefaultId and dereferences the result, so DefaultId must remain a key here.
 */
using Windows.UI;

namespace Rallano.Theme;

/// <summary>
/// The built-in themes, looked up by id without regard to case.
/// </summary>
internal static class ThemeRegistry
{
    /// <summary>
    /// Serves both as the dictionary key and as the registered theme's Id.
    /// </summary>
    public const string DefaultId = "rallano-dark";

    /// <summary>
    /// Because the comparer ignores case, an id such as "Rallano-Dark" read from appearance.json
    /// still resolves.
    /// </summary>
    private static readonly Dictionary<string, ThemeDefinition> Themes = new(StringComparer.OrdinalIgnoreCase)
    {
        [DefaultId] = RallanoDark(),
    };

    /// <summary>In picker order; the default theme comes first.</summary>
    public static IReadOnlyList<string> BuiltInIds { get; } = [DefaultId];

    /// <summary>Null for an unknown or missing id.</summary>
    public static ThemeDefinition? Get(string? id) =>
        id is not null && Themes.TryGetValue(id, out var theme) ? theme : null;

    /// <summary>
    /// Only the Themes initializer calls this, so every lookup returns the same shared instance.
    /// </summary>
    private static ThemeDefinition RallanoDark() => new()
    {
        Id = DefaultId,
        DisplayName = "Rallano Dark",
        Description = "Dark workbench with amber and teal accents.",
        Colors = new ThemeColorSet
        {
            AppBg = Rgb(0x111315),
            Panel = Rgb(0x16181B),
            Surface = Rgb(0x1C1F23),
            Input = Rgb(0x202328),
            Elevated = Rgb(0x25292E),
            Border = Rgb(0x33383F),
            BorderSubtle = Rgb(0x272B30),

            Text = Rgb(0xE6E8EB),
            Secondary = Rgb(0xB4BAC2),
            Muted = Rgb(0x8A919B),
            DisabledText = Rgb(0x5C626B),

            AccentPrimary = Rgb(0xE69405),
            AccentPrimaryHover = Rgb(0xF0A21E),
            AccentPrimaryPressed = Rgb(0xC77F04),
            AccentPrimaryMuted = Rgb(0x5A3D0C),
            AccentPrimaryText = Rgb(0xF2B24A),
            AccentSecondary = Rgb(0x2DD4BF),
            OnAccent = Rgb(0x111315),
            OnAccentBright = Rgb(0xFFC04D),
            AmberDim = Rgb(0x3A2A0E),

            StatusAttention = Rgb(0xE5A13A),
            StatusOk = Rgb(0x5CC98A),
            StatusDanger = Rgb(0xF0716B),
            StatusPaused = Rgb(0x8A919B),
            StatusInfo = Rgb(0x60A5FA),

            EditorBackground = Rgb(0x111315),
            EditorForeground = Rgb(0xD6D9DE),
            EditorCaret = Rgb(0xE69405),
            EditorSelection = Rgb(0x2A3F5A),
            EditorCurrentLine = Rgb(0x1A1D21),
            EditorGutter = Rgb(0x111315),
            EditorLineNumber = Rgb(0x5C626B),

            SyntaxIdent = Rgb(0xD6D9DE),
            SyntaxKeyword = Rgb(0x7AA2F7),
            SyntaxString = Rgb(0x9ECE6A),
            SyntaxComment = Rgb(0x6B737E),
            SyntaxNumber = Rgb(0xF0A35E),
            SyntaxPreproc = Rgb(0xC792EA),
            SyntaxPunct = Rgb(0xA0A7B0),

            ScrollThumb = Rgb(0x3A3F46),
            ScrollThumbHot = Rgb(0x4A5059),
            ScrollThumbActive = Rgb(0x5A616B),
        },
        Typography = new ThemeTypography(),
        Spacing = new ThemeSpacing(),
        Geometry = new ThemeGeometry(),
    };

    /// <summary>
    /// For example, Rgb(0xE69405): shifting by 16 gives 0xE6, and the byte casts keep the low eight
    /// bits, giving 0x94 and 0x05, with alpha fixed at 0xFF.
    /// </summary>
    private static Color Rgb(uint rgb) => Color.FromArgb(0xFF, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
