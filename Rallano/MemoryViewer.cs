/*
 * Plain data holders for viewing memory: one document with its kind, text, path, timestamp, origin
 * and search text, a per-project row with a count and latest timestamp, and three origins.
 */
namespace Rallano;

internal sealed class MemoryDocument
{
    public string Id { get; init; } = "";
    public string Project { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Path { get; init; } = "";
    public DateTimeOffset When { get; init; }
    public MemoryOrigin Origin { get; init; }
    public string SearchText { get; init; } = "";
}

internal sealed class MemoryProjectRow
{
    public string Project { get; init; } = "";
    public int Count { get; init; }
    public DateTimeOffset Latest { get; init; }
}

internal enum MemoryOrigin { Local, Shared, Archived }
