using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Rallano.Theme;

/// <summary>
/// Holds the active theme: the selected built-in theme with the user's Appearance preferences laid
/// over it. Preferences are read from appearance.json on first use.
/// </summary>
internal static class ThemeManager
{
    private static ThemePreferences? _preferences;
    private static ThemeDefinition? _effective;
    private static readonly Dictionary<Color, SolidColorBrush> Brushes = new();

    private static string PreferencesPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RallanoGPT", "appearance.json");

    public static ThemePreferences Preferences => _preferences ??= Load();

    public static ThemeDefinition Effective => _effective ??= Build(Preferences);

    public static ThemeColorSet Colors => Effective.Colors;

    /// <summary>
    /// Makes prefs the active preferences and pushes the result to tracked chrome. persist: false
    /// is a live preview that leaves appearance.json as it is.
    /// </summary>
    public static void ApplyPreferences(ThemePreferences prefs, bool persist)
    {
        _preferences = prefs;
        _effective = Build(prefs);
        if (persist)
        {
            Save(prefs);
        }
        TerminalChromeAdapter.ApplyCurrent();
    }

    /// <summary>Keeps the selected theme and drops every override, saving the result.</summary>
    public static void ResetToThemeDefaults() =>
        ApplyPreferences(new ThemePreferences { BaseThemeId = Preferences.BaseThemeId }, persist: true);

    /// <summary>One shared brush per colour.</summary>
    public static SolidColorBrush BrushFor(Color color)
    {
        if (!Brushes.TryGetValue(color, out var brush))
        {
            brush = new SolidColorBrush(color);
            Brushes[color] = brush;
        }
        return brush;
    }

    /// <summary>
    /// An unknown theme id falls back to the default theme, and an accent that is not #RRGGBB keeps
    /// the theme's own colour.
    /// </summary>
    private static ThemeDefinition Build(ThemePreferences prefs)
    {
        var baseTheme = ThemeRegistry.Get(prefs.BaseThemeId) ?? ThemeRegistry.Get(ThemeRegistry.DefaultId)!;
        var typography = baseTheme.Typography;
        return new ThemeDefinition
        {
            Id = baseTheme.Id,
            DisplayName = baseTheme.DisplayName,
            Description = baseTheme.Description,
            IsBuiltIn = baseTheme.IsBuiltIn,
            Colors = WithAccents(baseTheme.Colors, ParseHex(prefs.AccentPrimaryHex), ParseHex(prefs.AccentSecondaryHex)),
            Typography = new ThemeTypography
            {
                UiFont = prefs.UiFont ?? typography.UiFont,
                MonoFont = prefs.MonoFont ?? typography.MonoFont,
                EditorFont = prefs.EditorFont ?? typography.EditorFont,
                FontSizeXs = typography.FontSizeXs,
                FontSizeSm = typography.FontSizeSm,
                FontSizeMd = prefs.BaseFontSize ?? typography.FontSizeMd,
                FontSizeLg = typography.FontSizeLg,
                FontSizeXl = typography.FontSizeXl,
                LineHeightProse = prefs.LineHeightProse ?? typography.LineHeightProse,
                ParagraphSpacingDefault = prefs.ParagraphSpacing ?? typography.ParagraphSpacingDefault,
            },
            Spacing = baseTheme.Spacing,
            Geometry = baseTheme.Geometry,
        };
    }

    /// <summary>Accepts "#RRGGBB" or "RRGGBB"; anything else gives null.</summary>
    private static Color? ParseHex(string? hex)
    {
        var digits = hex?.Trim().TrimStart('#');
        if (digits is not { Length: 6 } || !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
        {
            return null;
        }
        return Color.FromArgb(0xFF, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>
    /// The colour set is init-only, so overrides go into a property-by-property copy.
    /// </summary>
    private static ThemeColorSet WithAccents(ThemeColorSet source, Color? primary, Color? secondary)
    {
        if (primary is null && secondary is null)
        {
            return source;
        }
        var copy = new ThemeColorSet();
        foreach (var property in typeof(ThemeColorSet).GetProperties())
        {
            var value = property.Name switch
            {
                nameof(ThemeColorSet.AccentPrimary) when primary is { } p => p,
                nameof(ThemeColorSet.AccentSecondary) when secondary is { } s => s,
                _ => property.GetValue(source),
            };
            property.SetValue(copy, value);
        }
        return copy;
    }

    /// <summary>A missing, unreadable or malformed file means default preferences.</summary>
    private static ThemePreferences Load()
    {
        try
        {
            return JsonSerializer.Deserialize<ThemePreferences>(File.ReadAllText(PreferencesPath)) ?? new ThemePreferences();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ThemePreferences();
        }
    }

    private static void Save(ThemePreferences prefs)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
        File.WriteAllText(PreferencesPath, JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true }));
    }
}
