using Rallano.Theme;
using Windows.UI;

namespace Rallano;

/// <summary>Connection state of the local memory index plus the caption shown for it.</summary>
internal readonly record struct StrataLinkStatus(StrataLinkState State, string Caption)
{
    /// <summary>
    /// Syncing follows the active theme, and any unlisted state falls back to muted.
    /// </summary>
    public Color Color => State switch
    {
        StrataLinkState.Online => ThemeColors.Ok,
        StrataLinkState.Connecting => ThemeColors.Amber,
        StrataLinkState.Syncing => ThemeManager.Colors.StatusInfo,
        StrataLinkState.Error => ThemeColors.Danger,
        _ => ThemeColors.Muted
    };
}

internal enum StrataLinkState { Online, Connecting, Syncing, Error }
