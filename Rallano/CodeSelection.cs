namespace Rallano;

/// <summary>Pure hit-testing for the read-only CodeMirror surface (used by the sel probe; unit-testable).</summary>
internal static class CodeSelection
{
    /// <summary>Line [start, end) containing <paramref name="offset"/>, clamped; end excludes trailing break.</summary>
    public static (int Start, int End) LineAt(string text, int offset)
    {
        if (text.Length == 0) return (0, 0);
        offset = Math.Clamp(offset, 0, text.Length);
        var idx = offset >= text.Length ? text.Length - 1 : offset;
        // Step back off a break so a caret at a line's end selects that line. For example,
        // "ab\ncd" at offset 2 gives (0, 2). An empty line stays put: "a\n\nb" at 2 gives (2, 2).
        if (text[idx] == '\n' && idx > 0 && text[idx - 1] != '\n') idx--;
        var start = text[idx] == '\n' ? idx : text.LastIndexOf('\n', idx) + 1;
        var nl = text.IndexOf('\n', idx);
        var end = nl < 0 ? text.Length : nl;
        return (start, end);
    }
}
