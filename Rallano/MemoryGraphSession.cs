/*
 * Holds a snapshot of a graph view's state and round-trips it through JSON. ToJson writes hours,
 * the expanded and hidden-kind name sets, and the positions as x/y objects. Parse reads the same
 * shape back leniently: it drops malformed entries and returns an empty session when the input is
 * blank or is not valid JSON. Name sets compare ignoring case, while position keys are
 * case-sensitive.
 */
using System.Text.Json;

namespace Rallano;

/// <summary>
/// Captured state of a memory-graph session: expanded nodes, hidden node kinds,
/// node positions and the selected hour range, serialized to and from JSON.
/// </summary>
internal sealed class MemoryGraphSession
{
    public IReadOnlySet<string> Expanded { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, MemoryGraphPoint> Positions { get; init; } =
        new Dictionary<string, MemoryGraphPoint>(StringComparer.Ordinal);
    public IReadOnlySet<string> HiddenKinds { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public int? Hours { get; init; }

    public string ToJson()
    {
        var posOut = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
        foreach (var kv in Positions)
        {
            // Positions whose key begins with "toggle:" are left out of the output, so they never
            // survive a round trip.
            if (kv.Key.StartsWith("toggle:", StringComparison.Ordinal)) continue;
            posOut[kv.Key] = new Dictionary<string, double> { ["x"] = kv.Value.X, ["y"] = kv.Value.Y };
        }
        // Sorting the sets makes the output stable for equal contents; for example, {"b","A"} is
        // always written as ["A","b"].
        return JsonSerializer.Serialize(new
        {
            hours = Hours,
            expanded = Expanded.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray(),
            hiddenKinds = HiddenKinds.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray(),
            positions = posOut
        });
    }

    public static MemoryGraphSession Parse(string? json)
    {
        // Null, empty or whitespace-only input yields a default session with empty collections and
        // no hours.
        if (string.IsNullOrWhiteSpace(json)) return new MemoryGraphSession();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var expanded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hiddenKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var positions = new Dictionary<string, MemoryGraphPoint>(StringComparer.Ordinal);
            if (root.TryGetProperty("expanded", out var exArr) && exArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in exArr.EnumerateArray())
                    if (el.ValueKind == JsonValueKind.String && el.GetString() is { Length: > 0 } nm) expanded.Add(nm);
            }
            if (root.TryGetProperty("hiddenKinds", out var hkArr) && hkArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in hkArr.EnumerateArray())
                    if (el.ValueKind == JsonValueKind.String && el.GetString() is { Length: > 0 } nm) hiddenKinds.Add(nm);
            }
            if (root.TryGetProperty("positions", out var posObj) && posObj.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in posObj.EnumerateObject())
                {
                    // A missing, non-numeric or unreadable coordinate becomes NaN. The finiteness
                    // check below then drops that node's entry instead of placing it at a made-up
                    // point.
                    var x = prop.Value.TryGetProperty("x", out var xe) && xe.ValueKind == JsonValueKind.Number && xe.TryGetDouble(out var xv) ? xv : double.NaN;
                    var y = prop.Value.TryGetProperty("y", out var ye) && ye.ValueKind == JsonValueKind.Number && ye.TryGetDouble(out var yv) ? yv : double.NaN;
                    if (double.IsFinite(x) && double.IsFinite(y))
                        positions[prop.Name] = new MemoryGraphPoint(x, y);
                }
            }
            int? hours = null;
            // Only a positive whole number that fits in an int is kept; 0, -5 or 1.5 all leave
            // Hours null.
            if (root.TryGetProperty("hours", out var hEl) && hEl.ValueKind == JsonValueKind.Number && hEl.TryGetInt32(out var h) && h > 0)
                hours = h;
            return new MemoryGraphSession { Expanded = expanded, Positions = positions, HiddenKinds = hiddenKinds, Hours = hours };
        }
        catch (JsonException) { return new MemoryGraphSession(); }
    }
}
