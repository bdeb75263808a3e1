/*
 * Recovers the text a user actually typed from a stored message that may wrap it in a
 * rallano-display-json tag, then turns that text into a short sidebar title. VisibleUserText tries
 * a JSON payload after the open tag, then a hand scan for a text key, then the whole trimmed
 * message. ShortDisplayTitle always passes its input through VisibleUserText before cutting it to
 * words.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Rallano;

/// <summary>
/// Extracts visible user text from messages that may contain hidden Rallano mode/broker headers.
/// </summary>
internal static class ChatDisplayText
{
    public static string VisibleUserText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        const string openTag = "<rallano-display-json>", closeTag = "</rallano-display-json>";
        int start = text.IndexOf(openTag, StringComparison.Ordinal);
        // With no open tag the message is plain text, so "  hi " yields "hi".
        if (start < 0)
            return text.Trim();

        int jsonStart = start + openTag.Length;
        // Each later close tag is tried in turn, always from the same jsonStart, so a payload that
        // itself contains the close tag still parses once the scan reaches the real one.
        for (int end = text.IndexOf(closeTag, jsonStart, StringComparison.Ordinal);
             end >= 0;
             end = text.IndexOf(closeTag, end + closeTag.Length, StringComparison.Ordinal))
        {
            string candidate = text.Substring(jsonStart, end - jsonStart);
            try
            {
                using var doc = JsonDocument.Parse(candidate);
                // Only a bare JSON string or an object with a string text property is accepted;
                // other valid JSON moves on to the next close tag.
                if (doc.RootElement.ValueKind == JsonValueKind.String)
                    return doc.RootElement.GetString()?.Trim() ?? "";
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("text", out var textProp)
                    && textProp.ValueKind == JsonValueKind.String)
                    return textProp.GetString()?.Trim() ?? "";
            }
            catch (JsonException)
            {
                // Prompt text may contain the same tag inside code samples; keep searching.
            }
        }

        // Reached when no candidate parsed, for example when the close tag is missing.
        const string escapedTextKey = "\"text\":\"";
        int escapedStart = text.IndexOf(escapedTextKey, jsonStart, StringComparison.Ordinal);
        if (escapedStart >= 0)
        {
            int i = escapedStart + escapedTextKey.Length;
            var result = new StringBuilder();
            for (; i < text.Length; i++)
            {
                char c = text[i];
                // A backslash copies the next character and skips it, so an escaped quote does not
                // end the value.
                if (c == '\\' && i + 1 < text.Length)
                {
                    result.Append(text[i + 1]);
                    i++;
                    continue;
                }
                if (c == '"')
                    break;
                result.Append(c);
            }
            string extracted = result.ToString().Trim();
            if (extracted.Length > 0)
                return extracted;
        }

        return text.Trim();
    }

    /// <summary>
    /// Returns a short title (at most <paramref name="maxWords"/> words, max 100 characters) for the sidebar.
    /// </summary>
    public static string ShortDisplayTitle(string text, int maxWords = 4)
    {
        string visible = VisibleUserText(text);
        if (string.IsNullOrWhiteSpace(visible))
            return "";

        // A null separator splits on any whitespace; "fix the login page now" with maxWords 4
        // gives "fix the login page".
        var words = visible.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var pick = Math.Min(maxWords, words.Length);
        string title = string.Join(" ", words.Take(pick));
        // The 100-character cap applies after the word limit, and the Trim drops a space left
        // where the cut lands.
        return title.Length <= 100 ? title : title[..100].Trim();
    }
}
