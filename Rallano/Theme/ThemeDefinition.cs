/*
 * Describes a theme as data: ThemeDefinition bundles an id, a display name and four value groups
 * for colors, typography, spacing and geometry, each set once through init accessors. The required
 * members must appear in every initializer, while the typography, spacing and geometry groups
 * carry their own defaults. ThemePreferences is the mutable set of user overrides that the
 * Appearance settings fill in, where null means keep the base theme's value.
 */
using Windows.UI;

namespace Rallano.Theme;

/// <summary>
/// Immutable theme contract.
/// </summary>
internal sealed class ThemeDefinition
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public string Description { get; init; } = "";
    /// <summary>
    /// Defaults to true, so a definition counts as built-in unless it sets this otherwise.
    /// </summary>
    public bool IsBuiltIn { get; init; } = true;
    public required ThemeColorSet Colors { get; init; }
    public required ThemeTypography Typography { get; init; }
    public required ThemeSpacing Spacing { get; init; }
    public required ThemeGeometry Geometry { get; init; }
}

/// <summary>
/// Color is a struct, so any color left out of an initializer keeps default(Color) rather than
/// failing. The contrast validator checks only Text, Muted, AppBg, Panel, the editor foreground,
/// background and caret, StatusOk, StatusDanger and AccentPrimary.
/// </summary>
internal sealed class ThemeColorSet
{
    // App & chrome
    public Color AppBg { get; init; }
    public Color Panel { get; init; }
    public Color Surface { get; init; }
    public Color Input { get; init; }
    public Color Elevated { get; init; }
    public Color Border { get; init; }
    public Color BorderSubtle { get; init; }

    // Text
    public Color Text { get; init; }
    public Color Secondary { get; init; }
    public Color Muted { get; init; }
    public Color DisabledText { get; init; }

    // Accents
    public Color AccentPrimary { get; init; }
    public Color AccentPrimaryHover { get; init; }
    public Color AccentPrimaryPressed { get; init; }
    public Color AccentPrimaryMuted { get; init; }
    public Color AccentPrimaryText { get; init; }
    public Color AccentSecondary { get; init; }
    public Color OnAccent { get; init; }
    public Color OnAccentBright { get; init; }
    public Color AmberDim { get; init; }

    // Status
    public Color StatusAttention { get; init; }
    public Color StatusOk { get; init; }
    public Color StatusDanger { get; init; }
    public Color StatusPaused { get; init; }
    public Color StatusInfo { get; init; }

    // Editor
    public Color EditorBackground { get; init; }
    public Color EditorForeground { get; init; }
    public Color EditorCaret { get; init; }
    public Color EditorSelection { get; init; }
    public Color EditorCurrentLine { get; init; }
    public Color EditorGutter { get; init; }
    public Color EditorLineNumber { get; init; }

    // Syntax
    public Color SyntaxIdent { get; init; }
    public Color SyntaxKeyword { get; init; }
    public Color SyntaxString { get; init; }
    public Color SyntaxComment { get; init; }
    public Color SyntaxNumber { get; init; }
    public Color SyntaxPreproc { get; init; }
    public Color SyntaxPunct { get; init; }

    // Scrollbar
    public Color ScrollThumb { get; init; }
    public Color ScrollThumbHot { get; init; }
    public Color ScrollThumbActive { get; init; }

    public Color Transparent { get; init; }
}

internal sealed class ThemeTypography
{
    /// <summary>
    /// The same font names appear as placeholder text in the Appearance font fields.
    /// </summary>
    public string UiFont { get; init; } = "Segoe UI";
    public string MonoFont { get; init; } = "Cascadia Mono";
    public string EditorFont { get; init; } = "Cascadia Mono";

    public double FontSizeXs { get; init; } = 10;
    public double FontSizeSm { get; init; } = 12;
    public double FontSizeMd { get; init; } = 13;
    public double FontSizeLg { get; init; } = 14;
    /// <summary>Page titles only.</summary>
    public double FontSizeXl { get; init; } = 20;

    /// <summary>Chat / Markdown / Knowledge body lines (not chrome).</summary>
    public double LineHeightProse { get; init; } = 20;
    /// <summary>
    /// The settings accept paragraph spacing overrides from 0 to 24 and prose line heights from 16
    /// to 36, so the defaults here, 8 and 20, lie inside both ranges.
    /// </summary>
    public double ParagraphSpacingDefault { get; init; } = 8;
}

internal sealed class ThemeSpacing
{
    /// <summary>
    /// Each step is named after its default value, e.g. Space12 is 12; a theme that changes a value
    /// keeps the old name.
    /// </summary>
    public double Space2 { get; init; } = 2;
    public double Space4 { get; init; } = 4;
    public double Space8 { get; init; } = 8;
    public double Space12 { get; init; } = 12;
    public double Space16 { get; init; } = 16;
    public double Space24 { get; init; } = 24;
    public double Space32 { get; init; } = 32;
}

internal sealed class ThemeGeometry
{
    /// <summary>
    /// ControlHeightMd defaults to 32, the same height the theme combo box uses in the settings.
    /// </summary>
    public double RadiusSm { get; init; } = 6;
    public double RadiusMd { get; init; } = 8;
    public double RadiusLg { get; init; } = 12;
    public double ControlHeightSm { get; init; } = 28;
    public double ControlHeightMd { get; init; } = 32;
    public double BorderThin { get; init; } = 1;
}

/// <summary>User Appearance overrides.</summary>
internal sealed class ThemePreferences
{
    /// <summary>
    /// Settable so the object can be built and changed field by field; the default id is the same
    /// one ApplyAll falls back to when no theme is selected.
    /// </summary>
    public string BaseThemeId { get; set; } = "rallano-dark";
    /// <summary>
    /// Each nullable override left null uses the base theme's value; ApplyAll stores null for blank
    /// fields and empty number boxes.
    /// </summary>
    public string? AccentPrimaryHex { get; set; }
    public string? AccentSecondaryHex { get; set; }
    public string? UiFont { get; set; }
    public string? MonoFont { get; set; }
    public string? EditorFont { get; set; }
    public double? BaseFontSize { get; set; }
    public double? EditorFontSize { get; set; }
    public double? LineHeightProse { get; set; }
    public double? ParagraphSpacing { get; set; }
}
