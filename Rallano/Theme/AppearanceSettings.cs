/*
 * Builds the Appearance settings UI as a sequence of elements: three settings cards, then a
 * warning caption. Every control starts from the saved ThemeManager.Preferences. Any edit makes
 * the local ApplyAll build a complete ThemePreferences from all the controls, hand it to
 * ThemeManager with persistence on, and check the resulting effective theme for contrast problems.
 * A blank text field or an empty number box becomes null, which keeps the base theme's own value.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Rallano.Theme;

/// <summary>
/// Reusable Appearance controls for Settings.
/// </summary>
internal static class AppearanceSettings
{
    /// <summary>
    /// Being an iterator, none of the body runs until the caller enumerates the result, so
    /// preferences are read and handlers attached only then; enumerating twice builds a second,
    /// independent set of controls. onApplied runs after every apply and after a reset.
    /// </summary>
    public static IEnumerable<FrameworkElement> Build(Action? onApplied = null)
    {
        var prefs = ThemeManager.Preferences;

        var themeCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 32,
        };
        // Only built-in themes are listed, in ThemeRegistry order; each Tag holds the id that
        // ApplyAll reads back.
        foreach (var id in ThemeRegistry.BuiltInIds)
        {
            var def = ThemeRegistry.Get(id)!;
            themeCombo.Items.Add(new ComboBoxItem { Content = def.DisplayName, Tag = def.Id });
        }

        // Select current
        SelectTag(themeCombo, prefs.BaseThemeId);

        var uiFont = Design.Field("Segoe UI");
        // A field shows only the user's own preference; a blank one keeps the selected theme's
        // value, so switching themes is not undone by the old theme's values being saved.
        uiFont.Text = prefs.UiFont ?? "";
        var monoFont = Design.Field("Cascadia Mono");
        monoFont.Text = prefs.MonoFont ?? "";
        var editorFont = Design.Field("Cascadia Mono");
        editorFont.Text = prefs.EditorFont ?? "";

        // NumberBox shows NaN as an empty box, so an unset preference appears blank rather than as
        // a number.
        var baseSize = new NumberBox
        {
            Minimum = 10, Maximum = 24,
            Value = prefs.BaseFontSize ?? double.NaN,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        // Unlike the other boxes, an unset size shows 13 here, so the next ApplyAll stores 13 as
        // an explicit preference.
        var editorSize = new NumberBox
        {
            Minimum = 9, Maximum = 28, Value = prefs.EditorFontSize ?? 13,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        var lineHeight = new NumberBox
        {
            Minimum = 16, Maximum = 36,
            Value = prefs.LineHeightProse ?? double.NaN,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        var paragraph = new NumberBox
        {
            Minimum = 0, Maximum = 24,
            Value = prefs.ParagraphSpacing ?? double.NaN,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };

        var accentPrimary = Design.Field("#E69405");
        accentPrimary.Text = prefs.AccentPrimaryHex ?? "";
        var accentSecondary = Design.Field("#2DD4BF");
        accentSecondary.Text = prefs.AccentSecondaryHex ?? "";

        var warning = Design.Caption("");
        warning.Foreground = ThemeColors.Brush(ThemeColors.Attention);

        // Reads every control, not just the one that changed, so each apply saves the whole form;
        // for example, editing only the UI font still writes the current accents and sizes.
        void ApplyAll(bool persist)
        {
            // With no item selected the id falls back to rallano-dark; NaN sizes become null, and
            // NullIfBlank turns blank text into null.
            var next = new ThemePreferences
            {
                BaseThemeId = (themeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "rallano-dark",
                UiFont = NullIfBlank(uiFont.Text),
                MonoFont = NullIfBlank(monoFont.Text),
                EditorFont = NullIfBlank(editorFont.Text),
                BaseFontSize = double.IsNaN(baseSize.Value) ? null : baseSize.Value,
                EditorFontSize = double.IsNaN(editorSize.Value) ? null : editorSize.Value,
                LineHeightProse = double.IsNaN(lineHeight.Value) ? null : lineHeight.Value,
                ParagraphSpacing = double.IsNaN(paragraph.Value) ? null : paragraph.Value,
                AccentPrimaryHex = NullIfBlank(accentPrimary.Text),
                AccentSecondaryHex = NullIfBlank(accentSecondary.Text),
            };

            ThemeManager.ApplyPreferences(next, persist: persist);

            // Validates ThemeManager.Effective after the apply rather than the preferences
            // themselves; five issues show only the first three joined by "; ", and zero issues
            // clear the caption.
            var issues = ThemeContrastValidator.Validate(ThemeManager.Effective);
            warning.Text = issues.Count == 0 ? "" : "Contrast warnings: " + string.Join("; ", issues.Take(3));
            onApplied?.Invoke();
        }

        // Handlers are attached only after all controls hold their starting values, so filling
        // them in above does not trigger an apply or a save; text fields apply on LostFocus, not
        // on each keystroke.
        themeCombo.SelectionChanged += (_, _) => ApplyAll(persist: true);
        foreach (var c in new Control[] { uiFont, monoFont, editorFont, accentPrimary, accentSecondary })
        {
            c.LostFocus += (_, _) => ApplyAll(persist: true);
        }
        baseSize.ValueChanged += (_, _) => ApplyAll(true);
        editorSize.ValueChanged += (_, _) => ApplyAll(true);
        lineHeight.ValueChanged += (_, _) => ApplyAll(true);
        paragraph.ValueChanged += (_, _) => ApplyAll(true);

        // The reset calls ThemeManager directly instead of going through ApplyAll, so it neither
        // reads the fields nor refreshes the contrast caption; the caller learns of it through
        // onApplied.
        var reset = Design.GhostButton("Reset to theme defaults", () =>
        {
            ThemeManager.ResetToThemeDefaults();
            onApplied?.Invoke();
        }, 28);

        yield return Design.SettingsCard(
            Design.SettingsRow("Application theme", "Built-in Rallano themes. Custom JSON themes come later.", themeCombo),
            Design.SettingsRow("Primary accent", "Actions, working status, identity.", accentPrimary),
            Design.SettingsRow("Secondary accent", "Selection / supporting emphasis (was Teal).", accentSecondary));

        yield return Design.SettingsCard(
            Design.SettingsRow("UI font", "Interface chrome. Falls back if missing.", uiFont),
            Design.SettingsRow("Monospace font", "Code chips, payloads, settings values.", monoFont),
            Design.SettingsRow("Editor font", "Scintilla editor face.", editorFont),
            Design.SettingsRow("Base font size", "Settings labels and body text.", baseSize),
            Design.SettingsRow("Editor font size", "Scintilla point size hint (applied on theme push).", editorSize));

        yield return Design.SettingsCard(
            Design.SettingsRow("Prose line height", "Chat, Markdown, Knowledge — not buttons or menus.", lineHeight),
            Design.SettingsRow("Paragraph spacing", "Prose blocks only.", paragraph),
            reset);

        yield return warning;
    }

    /// <summary>
    /// Picks the item whose Tag equals id, ignoring case; if none matches it falls back to the
    /// first item, and an empty combo is left unselected.
    /// </summary>
    private static void SelectTag(ComboBox combo, string id)
    {
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, id, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        if (combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Null or whitespace-only text becomes null so the theme value is used; other text is trimmed,
    /// e.g. "  Consolas " becomes "Consolas".
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
