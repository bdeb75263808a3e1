using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Rallano.Theme;

namespace Rallano;

/// <summary>
/// Factory for the app's themed building blocks. Every call reads the current effective theme, so
/// controls built after a theme change pick it up.
/// </summary>
internal static class Design
{
    private static ThemeTypography Type => ThemeManager.Effective.Typography;
    private static ThemeSpacing Space => ThemeManager.Effective.Spacing;
    private static ThemeGeometry Geometry => ThemeManager.Effective.Geometry;

    public static FontFamily IconFont => new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static CornerRadius Radius => new(Geometry.RadiusMd);

    public static Thickness PanePad => new(Space.Space16, Space.Space12, Space.Space16, Space.Space12);

    /// <summary>Small muted wrapping text for hints, metadata and status lines.</summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontFamily = new FontFamily(Type.UiFont),
        FontSize = Type.FontSizeSm,
        Foreground = ThemeColors.Brush(ThemeColors.Muted),
        TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Body(string text) => new()
    {
        Text = text,
        FontFamily = new FontFamily(Type.UiFont),
        FontSize = Type.FontSizeMd,
        Foreground = ThemeColors.Brush(ThemeColors.Text),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>Selectable monospace text for ids, payloads and log lines.</summary>
    public static TextBlock MonoValue(string text) => new()
    {
        Text = text,
        FontFamily = new FontFamily(Type.MonoFont),
        FontSize = Type.FontSizeSm,
        Foreground = ThemeColors.Brush(ThemeColors.Secondary),
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
    };

    /// <summary>Small letter-spaced heading; callers pass upper-case text.</summary>
    public static TextBlock PaneTitle(string text) => new()
    {
        Text = text,
        FontFamily = new FontFamily(Type.UiFont),
        FontSize = Type.FontSizeSm,
        FontWeight = FontWeights.SemiBold,
        CharacterSpacing = 60,
        Foreground = ThemeColors.Brush(ThemeColors.Secondary),
    };

    public static TextBox Field(string placeholder) => new()
    {
        PlaceholderText = placeholder,
        FontFamily = new FontFamily(Type.UiFont),
        FontSize = Type.FontSizeMd,
        MinHeight = Geometry.ControlHeightMd,
        Background = ThemeColors.Brush(ThemeColors.Input),
        Foreground = ThemeColors.Brush(ThemeColors.Text),
        BorderBrush = ThemeColors.Brush(ThemeColors.Border),
        BorderThickness = new Thickness(Geometry.BorderThin),
        CornerRadius = new CornerRadius(Geometry.RadiusSm),
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>
    /// Puts an icon left of the field, level with its input box even when the field has a header.
    /// </summary>
    public static FrameworkElement IconField(TextBox field, string icon)
    {
        var grid = new Grid { ColumnSpacing = Space.Space8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glyph = Icon(icon);
        glyph.Foreground = ThemeColors.Brush(ThemeColors.Muted);
        glyph.VerticalAlignment = VerticalAlignment.Bottom;
        glyph.Margin = new Thickness(0, 0, 0, (Geometry.ControlHeightMd - glyph.FontSize) / 2);
        grid.Children.Add(glyph);
        Grid.SetColumn(field, 1);
        grid.Children.Add(field);
        return grid;
    }

    /// <summary>Quiet outlined button; height defaults to the medium control height.</summary>
    public static Button GhostButton(string text, Action action, double? height = null) =>
        TextButton(text, action, height, ThemeColors.Transparent, ThemeColors.Text, ThemeColors.Border);

    /// <summary>Accent-filled button for the main action of a view.</summary>
    public static Button PrimaryButton(string text, Action action, double? height = null) =>
        TextButton(text, action, height, ThemeColors.AccentPrimary, ThemeColors.OnAmber, ThemeColors.AccentPrimary);

    /// <summary>
    /// Borderless icon button; text may be empty for an icon-only button. name is both the tooltip
    /// and the accessible name.
    /// </summary>
    public static Button IconButton(string icon, string text, string name, Action action)
    {
        var glyph = Icon(icon);
        object content = glyph;
        if (text.Length > 0)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Space.Space8 };
            row.Children.Add(glyph);
            row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            content = row;
        }
        var button = new Button
        {
            Content = content,
            Height = Geometry.ControlHeightSm,
            MinWidth = Geometry.ControlHeightSm,
            Padding = new Thickness(Space.Space8, 0, Space.Space8, 0),
            Background = ThemeColors.Brush(ThemeColors.Transparent),
            Foreground = ThemeColors.Brush(ThemeColors.Secondary),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(Geometry.RadiusSm),
        };
        ToolTipService.SetToolTip(button, name);
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>Rounded surface panel; padding defaults to 16.</summary>
    public static Border Card(UIElement child, Thickness? padding = null) => new()
    {
        Child = child,
        Padding = padding ?? new Thickness(Space.Space16),
        Background = ThemeColors.Brush(ThemeColors.Surface),
        BorderBrush = ThemeColors.Brush(ThemeColors.BorderSubtle),
        BorderThickness = new Thickness(Geometry.BorderThin),
        CornerRadius = Radius,
    };

    /// <summary>A card that stacks its rows with a divider between each pair.</summary>
    public static Border SettingsCard(params FrameworkElement[] rows)
    {
        var stack = new StackPanel();
        foreach (var row in rows)
        {
            if (stack.Children.Count > 0)
            {
                stack.Children.Add(Divider(new Thickness(0)));
            }
            stack.Children.Add(row);
        }
        return Card(stack, new Thickness(Space.Space16, Space.Space4, Space.Space16, Space.Space4));
    }

    /// <summary>
    /// Title and description on the left, the control on the right. With both texts empty the
    /// control takes the whole row.
    /// </summary>
    public static FrameworkElement SettingsRow(string title, string description, FrameworkElement control)
    {
        var grid = new Grid { Padding = new Thickness(0, Space.Space12, 0, Space.Space12), ColumnSpacing = Space.Space16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (title.Length == 0 && description.Length == 0)
        {
            Grid.SetColumnSpan(control, 2);
            grid.Children.Add(control);
            return grid;
        }
        var label = new StackPanel { Spacing = Space.Space2, VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(Body(title));
        if (description.Length > 0)
        {
            label.Children.Add(Caption(description));
        }
        grid.Children.Add(label);
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>A thin horizontal rule.</summary>
    public static FrameworkElement Divider(Thickness margin) => new Border
    {
        Height = Geometry.BorderThin,
        Margin = margin,
        Background = ThemeColors.Brush(ThemeColors.BorderSubtle),
    };

    private static Button TextButton(string text, Action action, double? height, Windows.UI.Color background, Windows.UI.Color foreground, Windows.UI.Color border)
    {
        var button = new Button
        {
            Content = text,
            Height = height ?? Geometry.ControlHeightMd,
            Padding = new Thickness(Space.Space12, 0, Space.Space12, 0),
            FontFamily = new FontFamily(Type.UiFont),
            FontSize = Type.FontSizeMd,
            Background = ThemeColors.Brush(background),
            Foreground = ThemeColors.Brush(foreground),
            BorderBrush = ThemeColors.Brush(border),
            BorderThickness = new Thickness(Geometry.BorderThin),
            CornerRadius = new CornerRadius(Geometry.RadiusSm),
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Known names map to Segoe Fluent glyphs; any other string is used as the glyph itself.
    /// </summary>
    private static FontIcon Icon(string name) => new()
    {
        Glyph = name switch
        {
            "search" => "\uE721",
            "replace" => "\uE8AB",
            "copy" => "\uE8C8",
            "more" => "\uE712",
            _ => name,
        },
        FontFamily = IconFont,
        FontSize = 14,
        VerticalAlignment = VerticalAlignment.Center,
    };
}
