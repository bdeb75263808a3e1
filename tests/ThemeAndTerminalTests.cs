/*
 * Checks the terminal panel layout rules, theme id normalisation, the JSON converter for terminal
 * theme ids, and WCAG-style contrast validation. A second class, kept in the "AppData" collection,
 * saves and loads the custom terminal theme file and drives `ThemeManager` preferences.
 * `ThemeManager` holds static state, so that test restores default preferences in a `finally`
 * block.
 */
using System.Text.Json;
using Rallano.Theme;
using Windows.UI;
using static Rallano.TerminalPanelState;

namespace Rallano.Tests;

public class ThemeAndTerminalTests
{
    /// <summary>
    /// Every string passing through these options goes through the terminal theme converter, both
    /// when read and when written.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { Converters = { new TerminalThemeJsonConverter() } };
    /// <summary>
    /// Packs 0xRRGGBB into an opaque colour; each byte cast keeps the low 8 bits, so 0x123456 gives
    /// R 0x12, G 0x34 and B 0x56.
    /// </summary>
    internal static Color Rgb(uint v) => Color.FromArgb(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v);

    [Fact]
    public void TerminalPanel_CoverVisibilityAndRailWidth()
    {
        Assert.True(NativeSurfaceCovered(false, false, true));
        Assert.False(NativeSurfaceCovered(false, false, false));
        // In the three cases checked, the result is true when exactly one argument is true.
        Assert.False(NextRequestedVisibility(true, true));
        Assert.True(NextRequestedVisibility(true, false) && NextRequestedVisibility(false, true));
        // A 559 width collapses the rail to 48 whatever is requested. At 560 and above the request
        // is held between 120 and 280, so 300 becomes 280, 100 becomes 120 and 200 stays 200.
        Assert.Equal([48d, 280d, 120d, 200d], new[] { SessionRailWidth(559, 200), SessionRailWidth(560, 300), SessionRailWidth(800, 100), SessionRailWidth(800, 200) });
    }

    [Fact]
    public void TerminalThemeIds_MatchIgnoringCase_UnknownIsAnsiNative()
    {
        // Lookup ignores case, while Names keeps the display spelling.
        Assert.Equal("Monokai", TerminalThemeIds.Names[TerminalThemeIds.IndexOf("MONOKAI")]);
        Assert.Equal(1, TerminalThemeIds.IndexOf("solarized"));
        // Known ids are lower-cased, and null falls back to "ansi-native".
        Assert.Equal(("plastic-code-wrap", "ansi-native"), (TerminalThemeIds.Normalize("Plastic-Code-Wrap"), TerminalThemeIds.Normalize(null)));
    }

    [Fact]
    public void TerminalThemeConverter_NormalizesReadAndWrite()
    {
        Assert.Equal("zenburn", JsonSerializer.Deserialize<string>("\"ZENBURN\"", Options));
        // A number or boolean token reads as the fallback id rather than failing.
        Assert.Equal("ansi-native", JsonSerializer.Deserialize<string>("42", Options));
        Assert.Equal("ansi-native", JsonSerializer.Deserialize<string>("true", Options));
        // Writing normalises too, so "MonoChrome" is stored as "monochrome".
        Assert.Equal("\"monochrome\"", JsonSerializer.Serialize("MonoChrome", Options));
    }

    [Fact]
    public void ContrastValidator_FlagsTextBelowNormalMinimum_NotMutedAboveThree()
    {
        // Grey 0x66 is 0.4 of full scale and has relative luminance of about 0.133. Against black
        // that gives (0.133 + 0.05) / 0.05 ≈ 3.66, below the 4.5 text minimum.
        var black = Rgb(0); var grey = Rgb(0x666666);
        var theme = new ThemeDefinition
        {
            Id = "t", DisplayName = "T", Typography = new(), Spacing = new(), Geometry = new(),
            Colors = new() { AppBg = black, Panel = black, EditorBackground = black, Text = grey, Muted = grey, EditorForeground = Rgb(0xFFFFFF), EditorCaret = grey, StatusOk = grey, StatusDanger = grey, AccentPrimary = grey },
        };
        // Only the primary text is reported, against the app and panel backgrounds. Muted grey at
        // 3.66 is above 3 and passes, and the other grey roles are not reported either.
        Assert.Equal(["PrimaryForeground vs AppBackground: contrast 3.66 < 4.5 (fg #666666 on #000000)", "PrimaryForeground vs PanelBackground: contrast 3.66 < 4.5 (fg #666666 on #000000)"],
            ThemeContrastValidator.Validate(theme));
        // The built-in dark theme, looked up in upper case, raises no contrast messages.
        Assert.Empty(ThemeContrastValidator.Validate(ThemeRegistry.Get("RALLANO-DARK")!));
    }
}

[Collection("AppData")]
public class ThemeAndTerminalSettingsTests
{
    [Fact]
    public void CustomTheme_SaveThenLoad_KeepsValidColoursOnly()
    {
        using var data = new TempAppData();
        // With no saved file, every token loads with its default value.
        Assert.Equal(TerminalCustomTheme.Tokens.ToDictionary(t => t.Key, t => t.Default), TerminalCustomTheme.Load());
        // The save mixes a valid colour, the short form "#123", an unknown key and a value without
        // "#" that has seven characters.
        TerminalCustomTheme.Save(new Dictionary<string, string> { ["foreground"] = "#FFFFFF", ["background"] = "#123", ["extra"] = "#000000", ["dim"] = "ABCDEFG" });
        var loaded = TerminalCustomTheme.Load();
        // Only "#FFFFFF" survives: the short and malformed values keep their defaults, and the
        // unknown key is dropped, leaving the 11 tokens.
        Assert.Equal(("#FFFFFF", "#111315", "#8E949E", 11), (loaded["foreground"], loaded["background"], loaded["dim"], loaded.Count));
        File.WriteAllText(TerminalCustomTheme.FilePath, "{bad");
        // A malformed file loads as defaults instead of throwing.
        Assert.Equal("#D6D9DE", TerminalCustomTheme.Load()["foreground"]);
    }

    [Fact]
    public void ThemeManager_PreviewPersistAndReset()
    {
        using var data = new TempAppData();
        var file = Path.Combine(data.Settings, "appearance.json");
        var dark = ThemeRegistry.Get("rallano-dark")!;
        Func<uint, Color> Rgb = ThemeAndTerminalTests.Rgb;
        try
        {
            // An accent override and a base font size apply at once without being saved. Text
            // keeps the dark theme's colour, and the size becomes the medium font size.
            ThemeManager.ApplyPreferences(new ThemePreferences { AccentPrimaryHex = "#123456", BaseFontSize = 15 }, persist: false);
            Assert.Equal((Rgb(0x123456), dark.Colors.Text, 15d), (ThemeManager.Colors.AccentPrimary, ThemeManager.Colors.Text, ThemeManager.Effective.Typography.FontSizeMd));
            Assert.False(File.Exists(file));
            // The unknown base id falls back to rallano-dark, "12345G" is ignored so the theme
            // accent stays, and "654321" without "#" is accepted.
            ThemeManager.ApplyPreferences(new ThemePreferences { BaseThemeId = "nope", AccentPrimaryHex = "12345G", AccentSecondaryHex = "654321" }, persist: true);
            Assert.Equal(("rallano-dark", dark.Colors.AccentPrimary, Rgb(0x654321)), (ThemeManager.Effective.Id, ThemeManager.Colors.AccentPrimary, ThemeManager.Colors.AccentSecondary));
            // The file stores the preference string as given, without a "#".
            Assert.Contains("\"AccentSecondaryHex\": \"654321\"", File.ReadAllText(file));
            ThemeManager.ResetToThemeDefaults();
            // Reset clears the colour overrides but keeps the chosen base id.
            Assert.Equal(("nope", null), (ThemeManager.Preferences.BaseThemeId, ThemeManager.Preferences.AccentSecondaryHex));
            // After reset the manager exposes the theme's own colour object, and the reset is
            // saved as well.
            Assert.Same(dark.Colors, ThemeManager.Colors);
            Assert.Contains("\"AccentSecondaryHex\": null", File.ReadAllText(file));
        }
        finally { ThemeManager.ApplyPreferences(new ThemePreferences(), persist: false); }
    }
}
