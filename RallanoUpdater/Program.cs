using System.Diagnostics;

namespace RallanoUpdater;

/// <summary>
/// Double-click-installer for Rallano. Waits for the host Pico.exe to
/// exit, then launches the MSI so the installer's own upgrade rules decide
/// upgrade vs fresh install. Relaunches the installed Pico.exe after msiexec
/// returns.
///
/// Args:
///   --msi &lt;path&gt;       Downloaded MSI to install.
///   --pid &lt;pid&gt;        PID of the Pico.exe waiting on us.
///   --version &lt;ver&gt;    Target build version (informational; not validated).
///   --relaunch &lt;exe&gt;   Path to Pico.exe to start after install completes.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            var opts = Parse(args);
            if (opts is null)
            {
                Console.Error.WriteLine("Usage: RallanoUpdater --msi <path> --pid <pid> --version <ver> --relaunch <exe>");
                return 2;
            }

            Log($"waiting for pid={opts.Pid}");
            WaitForExit(opts.Pid, TimeSpan.FromMinutes(5));

            // The MSI is checked only after the wait. A missing file still relaunches the app so
            // the user is not left without it.
            if (!File.Exists(opts.Msi))
            {
                Log("msi missing: " + opts.Msi);
                TryRelaunch(opts.Relaunch);
                return 3;
            }

            Log($"msiexec /i \"{opts.Msi}\"");
            using var msi = Process.Start(new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = $"/i \"{opts.Msi}\"",
                UseShellExecute = true,
            });
            if (msi is null)
            {
                Log("msiexec failed to start");
                TryRelaunch(opts.Relaunch);
                return 4;
            }

            msi.WaitForExit();
            var code = msi.ExitCode;
            Log($"msiexec exit={code}");

            // 0 = success. 3010 = success, reboot required (still relaunch).
            if (code == 0 || code == 3010)
            {
                if (code == 3010) Log("reboot required after install");
                TryRelaunch(opts.Relaunch);
                // 3010 is passed through as the exit code so the caller can see that a reboot is
                // pending.
                return code == 3010 ? 3010 : 0;
            }

            // Non-zero (including user-cancel 1602): leave the existing install
            // running. Still give the user back their app.
            Log("install failed or canceled; attempting relaunch");
            TryRelaunch(opts.Relaunch);
            return code == 0 ? 0 : code;
        }
        catch (Exception ex)
        {
            // A fatal error only logs and returns 1. The app is not relaunched on this path.
            Log("fatal: " + ex);
            return 1;
        }
    }

    private static void WaitForExit(int pid, TimeSpan timeout)
    {
        // A missing --pid leaves pid at 0, which skips the wait and installs at once.
        if (pid <= 0) return;
        try
        {
            // GetProcessById throws ArgumentException when the process has already exited, and
            // that is treated as done.
            using var p = Process.GetProcessById(pid);
            // After the 5-minute timeout the install still proceeds, even if the old process is
            // running.
            if (!p.WaitForExit(timeout))
                Log($"pid {pid} did not exit within timeout; continuing");
        }
        catch (ArgumentException) { /* already gone */ }
    }

    private static void TryRelaunch(string? exe)
    {
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            Log("relaunch path missing: " + exe);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            });
            Log("relaunched " + exe);
        }
        catch (Exception ex)
        {
            Log("relaunch failed: " + ex.Message);
        }
    }

    private sealed record Options(string Msi, int Pid, string Version, string Relaunch);

    private static Options? Parse(string[] args)
    {
        string? msi = null, version = null, relaunch = null;
        int pid = 0;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--msi":      msi = Next(args, ref i); break;
                // int.TryParse fails on a null or non-numeric value, so a bare or malformed --pid
                // gives the usage error instead of a zero pid.
                case "--pid":      if (!int.TryParse(Next(args, ref i), out pid)) return null; break;
                case "--version":  version = Next(args, ref i); break;
                case "--relaunch": relaunch = Next(args, ref i); break;
            }
        }
        // --version is optional and becomes an empty string. --msi and --relaunch are required.
        if (string.IsNullOrWhiteSpace(msi) || string.IsNullOrWhiteSpace(relaunch)) return null;
        return new Options(msi!, pid, version ?? "", relaunch!);
    }

    private static void Log(string line)
    {
        // Log failures are swallowed so logging can never abort the update. The console line is
        // still written.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SOLRIVAN", "Rallano", "Updates");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "updater.log"),
                $"{DateTimeOffset.UtcNow:o} {line}\r\n");
        }
        catch { /* never block */ }
        Console.WriteLine(line);
    }

    /// <summary>
    /// Returns null when a flag is the last argument. Otherwise it advances i past the value, so a
    /// value such as a path is never read as a flag.
    /// </summary>
    private static string? Next(string[] args, ref int i) => (i + 1 < args.Length) ? args[++i] : null;
}
