namespace Rallano;

/// <summary>
/// How much room settled content leaves below itself for the overlay
/// horizontal scroll bar, which draws over the content edge-to-edge.
/// </summary>
internal static class ScrollClearance {
    /// <summary>
    /// Reserved height for the overlay bar, used as the bottom clearance whenever it may show.
    /// </summary>
    public const double Horizontal = 16;

    /// <summary>
    /// The clearance below the content: the bar's height when one may be
    /// showing, nothing while no horizontal bar can show.
    /// </summary>
    public static double Bottom(bool horizontalBarVisible) {
        // Zero when no bar can show, so no empty strip is left.
        return horizontalBarVisible ? Horizontal : 0;
    }
}
