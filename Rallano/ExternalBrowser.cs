using System.Diagnostics;

namespace Rallano;

internal static class ExternalBrowser
{
    /// <summary>Opens the URL in the user's default browser; throws if it cannot be launched.</summary>
    internal static void Open(Uri uri) =>
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
}
