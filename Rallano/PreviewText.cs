namespace Rallano;

/// <summary>Display-only repair for common UTF-8 mojibake in preview strings.</summary>
internal static class PreviewText
{
    /// <summary>
    /// Each mark is repaired in two garbled forms: one read as Windows-1252 and one read as Latin-1
    /// control characters.
    /// </summary>
    public static string Normalize(string text) =>
        text.Replace("â€”", "—").Replace("â\u0080\u0094", "—")
            .Replace("â€“", "–").Replace("â\u0080\u0093", "–")
            .Replace("â€™", "’").Replace("â€˜", "‘")
            .Replace("â€œ", "“").Replace("â€\u009D", "”")
            .Replace("â€¦", "…");
}
