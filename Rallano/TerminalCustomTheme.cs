/*
 * Stores and edits a custom terminal color set as a flat JSON object that maps each token key to a
 * seven-character string starting with '#'. Load starts from the defaults in Tokens and overrides
 * only the stored values that pass that check. Save writes every token key, substituting the
 * default for missing values. Build makes one labeled text box per token; each accepted edit saves
 * the whole set and invokes the callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using static System.Math;
namespace Rallano;
internal static class TerminalCustomTheme
{
    /// <summary>
    /// The order here sets the row order in Build, and the keys here are the only ones Load and
    /// Save use.
    /// </summary>
    public static readonly (string Key, string Name, string Default)[] Tokens =
    [
        ("foreground","Foreground","#D6D9DE"),("background","Background","#111315"),
        ("command","Command","#F2F4F7"),("stdout","Stdout","#D6D9DE"),
        ("stderr","Stderr","#D97777"),("success","Success","#7FB58B"),
        ("warning","Warning","#D5A44A"),("informational","Info","#8294A8"),
        ("path","Path","#71B7C8"),("branch","Branch","#D59855"),("dim","Dim","#8E949E"),
    ];
    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RallanoGPT", "terminal-theme-custom.json");
    public static Dictionary<string,string> Load()
    {
        // Defaults are filled in first, so a missing or unreadable file, or a bad entry, still
        // leaves a value for every token.
        var values = Tokens.ToDictionary(token => token.Key, token => token.Default, StringComparer.Ordinal);
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(FilePath));
            foreach (var token in Tokens)
                if (document.RootElement.TryGetProperty(token.Key, out var value)
                    && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: 7 } color && color[0] is '#')
                    values[token.Key] = color;
        }
        catch(Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return values;
    }
    public static void Save(IReadOnlyDictionary<string,string> values)
    {
        var clean = new Dictionary<string,string>(StringComparer.Ordinal);
        // Keys in values that are not tokens are dropped. This check looks only at the length, not
        // at a leading '#'.
        foreach (var token in Tokens) clean[token.Key] = values.TryGetValue(token.Key, out var color) && color.Length is 7 ? color : token.Default;
        // Creates the folder if it is missing; write failures are not caught here and go back to
        // the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(clean));
    }
    public static StackPanel Build(Action saved)
    {
        // Every box's handler shares this dictionary, so each save writes the current value of
        // every token, not just the edited one.
        var values = Load();
        var panel = new StackPanel { Spacing = 8 };
        foreach (var token in Tokens)
        {
            var box = new TextBox { Text = values[token.Key], MaxLength = 7, Width = 120 };
            // On losing focus, a trimmed seven-character value starting with '#' is stored, saved
            // and reported through saved; anything else puts back the last accepted value. For
            // example, typing "#12345" restores the previous color.
            box.LostFocus += (_,_) => { var text = box.Text?.Trim() ?? ""; if (text.Length is 7 && text[0] is '#') { values[token.Key] = text; Save(values); saved(); } else box.Text = values[token.Key]; };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock { Text = token.Name, Width = 120, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(box);
            panel.Children.Add(row);
        }
        return panel;
    }
}
