/*
 * Pure layout rules for the terminal panel: any overlay covers the native surface, and the session
 * rail collapses to 48 below a 560 terminal width, otherwise clamping to 120–280.
 */
namespace Rallano;
internal static class TerminalPanelState
{
    public static bool NativeSurfaceCovered(bool terminalOverlay, bool hostOverlay, bool systemOverlay)
        => terminalOverlay || hostOverlay || systemOverlay;

    public static bool NextRequestedVisibility(bool requestedVisible, bool armed)
        => !(requestedVisible && armed);

    public static bool CompactSessionRail(double terminalWidth)
        => terminalWidth < 560;

    public static double SessionRailWidth(double terminalWidth, double preferredWidth)
        => CompactSessionRail(terminalWidth) ? 48 : Math.Clamp(preferredWidth, 120, 280);
}
