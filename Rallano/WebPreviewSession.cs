/*
 * Holds one web preview's settings, fixed at creation, plus a CurrentUri that stays null until
 * assigned.
 */
namespace Rallano;

internal sealed class WebPreviewSession
{
    /// <summary>
    /// "browser_" plus 16 hex GUID digits.
    /// </summary>
    internal string Id { get; } = "browser_" + Guid.NewGuid().ToString("N")[..16];
    internal required WebPreviewMode Mode { get; init; }
    internal required string ProjectId { get; init; }
    internal required string SourcePath { get; init; }
    internal required string RootPath { get; init; }
    internal Uri CurrentUri { get; set; } = null!;
    internal bool IsLocalPreview { get; init; }
}
