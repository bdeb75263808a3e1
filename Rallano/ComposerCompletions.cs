/*
 * Parses a JSON array into completion entries, where each element is either a bare path string or
 * an object with label, detail and insert. Blank input counts as an empty array, and a non-array
 * root or any exception yields no entries.
 */
using System.Text.Json;

namespace Rallano;

internal sealed record ComposerCompletion(string Label, string Detail, string Insert);

internal static class ComposerCompletions
{
    internal static ComposerCompletion[] Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return [];
            var list = new List<ComposerCompletion>();
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                if (e.ValueKind == JsonValueKind.String)
                {
                    var s = e.GetString() ?? "";
                    if (s.Length == 0) continue;
                    var label = Path.GetFileName(s.Replace('/', '\\'));
                    // Detail keeps the raw path, while insert wraps it in an @-quoted
                    // forward-slash form, so "src\a.cs" becomes @"src/a.cs".
                    list.Add(new ComposerCompletion(label, s, "@\"" + s.Replace('\\', '/') + "\""));
                    continue;
                }
                // A non-object element or a non-string property throws here, and the catch then
                // drops the whole list.
                var lab = e.TryGetProperty("label", out var p) ? p.GetString() ?? "" : "";
                var det = e.TryGetProperty("detail", out var dp) ? dp.GetString() ?? "" : "";
                var ins = e.TryGetProperty("insert", out var ip) ? ip.GetString() ?? "" : "";
                if (lab.Length == 0 || ins.Length == 0) continue;
                list.Add(new ComposerCompletion(lab, det, ins));
            }
            return list.ToArray();
        }
        catch
        {
            return [];
        }
    }
}
