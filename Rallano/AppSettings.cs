/*
 * Keeps a fixed list of terminal theme ids with display names at matching indexes, and normalizes
 * theme values as settings JSON is read or written. Any id not in the list, including null or
 * empty, resolves to index 1, "ansi-native", so a stored theme always reads back as one of the ten
 * known ids.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rallano;

internal static class TerminalThemeIds
{
    public static readonly string[] All = ["rallano-default", "ansi-native", "monochrome", "custom", "monokai", "bespin", "choco", "zenburn", "twilight", "plastic-code-wrap"];

    public static readonly string[] Names =
    [
        "Rallano Default",
        "ANSI / Native",
        "Monochrome",
        "Custom",
        "Monokai",
        "Bespin",
        "Choco",
        "Zenburn",
        "Twilight",
        "Plastic Code Wrap",
    ];

    /// <summary>
    /// Matching ignores case, so "MONOKAI" gives 4; an unknown id such as "solarized" gives 1.
    /// </summary>
    public static int IndexOf(string id) =>
        Array.FindIndex(All, item => string.Equals(item, id, StringComparison.OrdinalIgnoreCase)) switch
        {
            >= 0 and var index => index,
            _ => 1,
        };

    public static string Normalize(string? id) => All[IndexOf(id ?? "")];
}

internal sealed class TerminalThemeJsonConverter : JsonConverter<string>
{
    /// <summary>
    /// A number token or any token that is not a string reads as "ansi-native"; a string is
    /// normalized, so "Zenburn" becomes "zenburn".
    /// </summary>
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options) => reader.TokenType switch
        {
            JsonTokenType.Number => "ansi-native",
            JsonTokenType.String => TerminalThemeIds.Normalize(reader.GetString()),
            _ => "ansi-native",
        };

    public override void Write(Utf8JsonWriter writer, string value,
        JsonSerializerOptions options) => writer.WriteStringValue(TerminalThemeIds.Normalize(value));
}
