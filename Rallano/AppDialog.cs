using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI;

namespace Rallano;

/// <summary>
/// Thin wrapper over ContentDialog that gives every dialog the app's deep
/// smoke-color wash (the "ContentDialogSmokeFill" resource) over the content
/// behind it, and tracks which roots are covered by an open dialog so that
/// registered hosts can repaint when coverage starts or ends.
/// </summary>
static class AppDialog
{
    // Dialogs covering each root, and the sidebar repaint registered per root.
    static readonly Dictionary<XamlRoot, int> Depth = new();
    static readonly Dictionary<XamlRoot, System.Action> Hosts = new();

    public static bool IsCovering(XamlRoot root) => root != null && Depth.TryGetValue(root, out int n) && n > 0;

    /// <summary>A host registers a repaint callback for its root so a dialog
    /// opening or closing on that root can repaint it.</summary>
    public static void Register(XamlRoot root, System.Action sync) => Hosts[root] = sync;
    public static void Unregister(XamlRoot root) { Hosts.Remove(root); Depth.Remove(root); }

    /// <summary>
    /// Show a dialog with the app's smoke fill. The root that
    /// <c>dialog.XamlRoot</c> resolves to at call time counts as covered
    /// until the dialog closes.
    /// </summary>
    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        // The brush goes into this dialog's own resources, so only this dialog's backdrop uses the
        // app's smoke fill.
        dialog.Resources["ContentDialogSmokeFill"] =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(0xB8, 0x0C, 0x0F, 0x12));
        // Read once before showing, so Leave releases the same root that Enter counted, even if
        // dialog.XamlRoot changes while the dialog is open.
        XamlRoot root = dialog.XamlRoot;
        Enter(root);
        try
        {
            return await dialog.ShowAsync();
        }
        finally
        {
            // In finally so a dialog that throws still releases coverage; otherwise IsCovering
            // would stay true for that root.
            Leave(root);
        }
    }

    static void Enter(XamlRoot root)
    {
        if (root == null) { NotifyAll(); return; }
        Depth.TryGetValue(root, out int n);
        Depth[root] = n + 1;
        // Only the first dialog on a root repaints. Stacked dialogs just count: depths 1 and 2
        // give one notification.
        if (n == 0) Notify(root);
    }

    static void Leave(XamlRoot root)
    {
        if (root == null) { NotifyAll(); return; }
        // The root may already be gone through Unregister; then there is nothing to release and no
        // repaint.
        if (!Depth.TryGetValue(root, out int n)) return;
        if (n <= 1) Depth.Remove(root); else Depth[root] = n - 1;
        // Repaint only when the last dialog on the root closes.
        if (n <= 1) Notify(root);
    }

    static void Notify(XamlRoot root)
    {
        if (Hosts.TryGetValue(root, out System.Action sync)) sync();
    }

    // XamlRoot unknown: repaint everything rather than miss it.
    static void NotifyAll()
    {
        foreach (System.Action sync in Hosts.Values) sync();
    }
}
