using System;
using System.Globalization;
using System.Text;

namespace Rallano;

/// <summary>
/// Makes approval text safe to display without removing review context. Invisible
/// and rendering-changing format characters become explicit escapes, while normal
/// tabs and line feeds remain readable.
/// </summary>
static class ApprovalDisplayText
{
    public static string EscapeUnsafe(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        StringBuilder builder = new StringBuilder(text.Length);
        // Runes give whole code points, so tag characters in U+E0000–U+E007F are matched as one
        // value rather than as two surrogate halves.
        foreach (Rune ch in text.EnumerateRunes())
        {
            int value = ch.Value;
            // Tab and line feed stay readable. Carriage return, other C0 and C1 controls,
            // zero-width marks, line and paragraph separators, and bidi embeddings, overrides and
            // isolates are escaped.
            bool unsafeInvisible =
                value is < 32 and not 9 and not 10 ||
                value is >= 127 and <= 159 ||
                value is >= 0x200B and <= 0x200F ||
                value is 0x2028 or 0x2029 ||
                value is >= 0x202A and <= 0x202E ||
                value is >= 0x2066 and <= 0x2069 ||
                value is >= 0xE0000 and <= 0xE007F;
            if (unsafeInvisible)
            {
                builder.Append("\\u{");
                builder.Append(value.ToString("X", CultureInfo.InvariantCulture));
                builder.Append('}');
            }
            else
            {
                builder.Append(ch.ToString());
            }
        }
        return builder.ToString();
    }
}
