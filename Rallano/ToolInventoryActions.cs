/*
 * Opens web links and launches tool updates outside the app. LaunchPendingUpdates runs each
 * update's command in a new PowerShell window and opens its http(s) URL instead when the command
 * is blank or the process fails to start.
 */
using System.Diagnostics;
using System.Text;

namespace Rallano;

internal static class ToolInventoryActions
{
    internal sealed record PendingUpdate(string Id, string Name, string Command, string Url);

    /// <summary>Open an http(s) URL without routing it through a shell.</summary>
    internal static bool TryOpenUrl(string? url)
    {
        // Blank, relative and non-http(s) URLs are rejected, and any exception while opening
        // becomes false.
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme is not ("http" or "https")) return false;
        try { ExternalBrowser.Open(uri); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Run each pending update in PowerShell; when there is no command or it cannot be
    /// launched, open the update's URL instead.
    /// </summary>
    internal static void LaunchPendingUpdates(IReadOnlyList<PendingUpdate> updates)
    {
        foreach (var update in updates)
        {
            if (string.IsNullOrWhiteSpace(update.Command)
                || !LaunchPowerShellUpdate(update.Name, update.Command))
                TryOpenUrl(update.Url);
        }
    }

    internal static bool LaunchPowerShellUpdate(string toolName, string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;
        // Single quotes are doubled so the name and the echoed command stay inside PowerShell
        // single-quoted strings. The command itself is inserted unchanged, so it runs as written.
        var safeName = (toolName ?? "tool").Replace("'", "''");
        var script =
            "$ErrorActionPreference = 'Continue'; " +
            $"Write-Host 'Updating {safeName}…' -ForegroundColor Cyan; " +
            $"Write-Host '{command.Replace("'", "''")}' -ForegroundColor DarkGray; " +
            "Write-Host ''; " +
            command + "; " +
            "Write-Host ''; " +
            "Write-Host 'Finished. Review the output, then close this window.' -ForegroundColor Green";
        try
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no command-line quoting. -NoExit keeps the window open for review.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoExit -NoProfile -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                UseShellExecute = true,
            });
            return true;
        }
        catch { return false; }
    }
}
