/*
 * Tells the user that a job has finished by showing a Windows app notification and then flashing
 * the window's taskbar button. Each step catches and logs its own exceptions, so a failure in the
 * notification does not stop the flash. Registration with the notification manager is attempted
 * only once per process: one static flag records the attempt and the other records success. After
 * a failed registration, notifications are skipped without a retry.
 */
using System.Runtime.InteropServices;

namespace Rallano;

static class JobCompletionNotifier
{
    /// <summary>
    /// Passed as the FlashWindowEx flags, this value flashes only the taskbar button.
    /// </summary>
    const uint FlashTray = 2;
    static bool _registrationAttempted;
    static bool _registered;

    internal static void Notify(Microsoft.UI.Xaml.Window window, JobRow job)
    {
        ShowNotification(job);
        FlashTaskbar(window);
    }

    static void ShowNotification(JobRow job)
    {
        try
        {
            EnsureRegistered();
            if (!_registered)
            {
                return;
            }

            var name = string.IsNullOrWhiteSpace(job.Title) ? "Rallano job" : job.Title.Trim();
            // The match ignores case, and "Cancelled" reads "was canceled". Any other state,
            // including an unknown or empty one, reads "completed successfully".
            var outcome = job.State.ToLowerInvariant() switch
            {
                "failed" => "failed",
                "canceled" or "cancelled" => "was canceled",
                "stopped" => "was stopped",
                _ => "completed successfully",
            };
            var notification = new Microsoft.Windows.AppNotifications.Builder.AppNotificationBuilder()
                .AddText("Rallano Job Complete")
                .AddText($"{name} {outcome}.")
                .BuildNotification();
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Show(notification);
        }
        catch (Exception error)
        {
            App.Log("job completion notification: " + error.Message);
        }
    }

    static void EnsureRegistered()
    {
        if (_registrationAttempted)
        {
            return;
        }
        // The flag is set before the attempt, so a Register call that throws is not retried on
        // later jobs.
        _registrationAttempted = true;

        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "rallano-app-logo.png");
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Register(
                "Rallano",
                new Uri(iconPath));
            _registered = true;
        }
        catch (Exception error)
        {
            App.Log("app notification registration: " + error.Message);
        }
    }

    static void FlashTaskbar(Microsoft.UI.Xaml.Window window)
    {
        try
        {
            var handle = WinRT.Interop.WindowNative.GetWindowHandle(window);
            var info = new FlashWindowInfo
            {
                Size = (uint)Marshal.SizeOf<FlashWindowInfo>(),
                Window = handle,
                Flags = FlashTray,
                Count = 3,
                Timeout = 0,
            };
            FlashWindowEx(ref info);
        }
        catch (Exception error)
        {
            App.Log("taskbar flash: " + error.Message);
        }
    }

    /// <summary>
    /// Sequential layout keeps the fields in the order the native call expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FlashWindowInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FlashWindowInfo info);
}
