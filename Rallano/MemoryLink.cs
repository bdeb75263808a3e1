namespace Rallano;

internal static class MemoryLink
{
    /// <summary>
    /// The single signifier for Rallano Memory's link state, derived from the
    /// project's active flag and service label. Stateless.
    /// </summary>
    public static MemoryLinkState FromSurface(bool active, string serviceLabel)
    {
        if (!active)
        {
            return MemoryLinkState.Offline;
        }

        return serviceLabel switch
        {
            "Connected" => MemoryLinkState.Online,
            "Degraded" or "Needs vault unlock" or "Provisioning" or "Error"
                => MemoryLinkState.Error,
            _ => MemoryLinkState.Offline,
        };
    }

    /// <summary>
    /// Every state except Online and Error is captioned "Offline".
    /// </summary>
    public static string Caption(MemoryLinkState state) => state switch
    {
        MemoryLinkState.Online => "Online",
        MemoryLinkState.Error => "Error",
        _ => "Offline",
    };
}

internal enum MemoryLinkState { Offline, Online, Error }
