/*
 * Builds the settings page for the Jev decision augmentation as WinUI cards, from two JSON
 * snapshots read through NativeCore: the augmentation list and the keyring state. Build reads both
 * snapshots, wires the Configure and Test Connection buttons, and emits two cards. Every change is
 * written with Save as a JSON payload, and then the caller's reload callback rebuilds the page
 * from fresh state. A test only counts once it has saved the current reference and mode, and a
 * successful test turns the feature on if it was off.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Rallano;

internal static class AgentAugmentationsPane
{
    /// <summary>
    /// Build is an iterator, so the snapshots are read and the controls are built only when the
    /// caller enumerates it, and again on each enumeration.
    /// </summary>
    public static IEnumerable<FrameworkElement> Build(Action reload)
    {
        var jev = Load();
        var vault = Vault();
        // Any status string other than the three listed, including the default "not_configured",
        // shows as "Not configured".
        var (status, dot) = jev.Status switch
        {
            "connected" => ("Connected", Colors.LimeGreen),
            "error" => ("Error", Colors.IndianRed),
            "configured" => ("Configured — not tested", Colors.Gray),
            _ => ("Not configured", Colors.Gray),
        };
        // Stays hidden until Message fills it, so the page shows no empty caption line.
        var message = Design.Caption("");
        message.Visibility = Visibility.Collapsed;
        var enabled = new ToggleSwitch { IsOn = jev.Enabled, OnContent = "On", OffContent = "Off", MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(enabled, "Jev enabled");

        // Gives back both the control and a reader for it, so the handlers below don't need to
        // know whether it is a combo box or a text field.
        var reference = Credential(jev.CredentialRef, vault.Names);
        // Only "assist" selects index 1, so any other stored mode shows as Observe.
        var mode = new ComboBox { SelectedIndex = jev.Mode == "assist" ? 1 : 0 };
        mode.Items.Add("Observe — record recommendations only");
        mode.Items.Add("Assist — allow high-confidence routing");
        // Normalizes the chosen reference, so a blank choice becomes the empty string that the
        // test handler checks for.
        string Reference() => AgentAugmentationPolicy.DisplayReference(reference.Read());
        string Mode() => mode.SelectedIndex == 1 ? "assist" : "observe";
        void Message(string text, Color color)
        {
            message.Text = text;
            message.Foreground = new SolidColorBrush(color);
            message.Visibility = Visibility.Visible;
        }
        // The handlers are attached later through Click, once both buttons and the message caption
        // exist to refer to.
        var configure = Design.PrimaryButton("Configure", () => { }, 28);
        var test = Design.GhostButton("Test Connection", () => { }, 28);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(configure); buttons.Children.Add(test);
        buttons.Children.Add(Design.GhostButton("What is Jev? ↗", OpenDocs, 28));
        var details = new StackPanel { Spacing = 8 }; details.Children.Add(buttons); details.Children.Add(message);
        configure.Click += (_, _) =>
        {
            // The toggle value is saved as it stands, so the user can turn the feature on without
            // a test; on success the page is rebuilt rather than patched.
            if (!Save(enabled.IsOn, Reference(), Mode(), jev.Model, out var error)) { Message(error, Colors.IndianRed); return; }
            reload();
        };
        test.Click += async (_, _) =>
        {
            if (Reference().Length == 0) { Message("Choose a Keyring credential first.", Colors.IndianRed); return; }
            if (!vault.Unlocked) { Message("Unlock the app keyring in Settings → Security before testing.", Colors.IndianRed); return; }
            // Passing null leaves "enabled" out of the payload, so saving before a test does not
            // write the toggle.
            if (!Save(null, Reference(), Mode(), jev.Model, out var error)) { Message(error, Colors.IndianRed); return; }
            // Both buttons stay disabled until the call returns, which blocks overlapping saves
            // and tests.
            configure.IsEnabled = test.IsEnabled = false; Message("Contacting TypeSafe…", ThemeColors.Amber);
            var payload = AgentAugmentationPolicy.MinimizedPayload("", "connection check", Array.Empty<string>());
            // The native call runs off the UI thread; the await resumes on the UI thread, so the
            // buttons can be changed again afterwards.
            var ok = await Task.Run(() => NativeCore.AugmentationAction("test", payload, out _, out _));
            configure.IsEnabled = test.IsEnabled = true;
            // A failed test shows no message here; the page is simply rebuilt from the fresh
            // status.
            if (!ok) { reload(); return; }
            // Only the Save depends on the if; reload runs after every successful test.
            if (!enabled.IsOn) Save(true, Reference(), Mode(), jev.Model, out _); reload();
        };
        var advanced = new Expander { Header = "Advanced", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        advanced.Content = new StackPanel { Spacing = 4 };
        ((StackPanel)advanced.Content).Children.Add(Design.Caption("Observe keeps Jev advisory. Assist lets a high-confidence recommendation pick between capabilities the agent already offered — still through Policy and Broker."));
        ((StackPanel)advanced.Content).Children.Add(mode);

        yield return Design.SettingsCard(
            Design.SettingsRow("Jev", "Decision augmentation for agent workflows — routing, classification, completion checks, and confidence scoring.", Header(status, dot, jev.Detail)),
            Design.SettingsRow("Enabled", "Off until a credential is configured and a connection test succeeds.", enabled),
            Design.SettingsRow("Keyring credential", vault.Unlocked ? "Reference to a Keyring item. The value stays in the vault and is never sent to the agent." : "The app keyring is locked. Unlock it in Settings → Security to test the connection.", reference.Control),
            Design.SettingsRow("Model", "Fixed for this release.", Design.MonoValue(jev.Model)),
            Design.SettingsRow("", "", advanced),
            Design.SettingsRow("", "", details));
        yield return Design.SettingsCard(
            Design.SettingsRow("What Jev receives", "The decision context only: a short task summary, the capability names the agent already has, and the candidate choices. No file contents, no repository, no credentials.", Design.Caption("Jev cannot execute tools, open connections, or bypass Global Policy or the Broker. If it fails or times out, the primary Agent Provider continues unchanged.")));
    }

    private static FrameworkElement Header(string status, Color dot, string detail)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(dot), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = status, FontSize = 13, Foreground = ThemeColors.Brush(ThemeColors.Secondary), VerticalAlignment = VerticalAlignment.Center });
        var panel = new StackPanel { Spacing = 2 }; panel.Children.Add(row); if (detail.Length > 0) panel.Children.Add(Design.Caption(detail)); return panel;
    }
    private static (FrameworkElement Control, Func<string> Read) Credential(string current, IReadOnlyList<string> names)
    {
        // With no keyring names, for example when the vault is locked, a free-text field holds the
        // reference.
        if (names.Count == 0) { var text = Design.Field("@typesafe-jev"); text.Text = current; return (text, () => text.Text ?? ""); }
        var box = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var name in names) box.Items.Add("@" + name);
        // A stored reference that isn't among the vault names is still added, so it stays visible
        // and selected.
        if (current.Length > 0 && !box.Items.Contains(current)) box.Items.Add(current);
        box.SelectedItem = current.Length > 0 ? current : null;
        return (box, () => box.SelectedItem as string ?? "");
    }
    private static bool Save(bool? enabled, string reference, string mode, string model, out string error)
    {
        // Every field is normalized before writing; the credential is sent only as a reference
        // string.
        var payload = new Dictionary<string, object?> { ["credential_ref"] = AgentAugmentationPolicy.DisplayReference(reference), ["model"] = AgentAugmentationPolicy.NormalizeModel(model), ["mode"] = AgentAugmentationPolicy.NormalizeMode(mode) };
        if (enabled is { } value) payload["enabled"] = value;
        NativeCore.AugmentationAction("save", JsonSerializer.Serialize(payload), out _, out error);
        // Success is judged only by the error text being blank.
        return string.IsNullOrWhiteSpace(error);
    }
    private static void OpenDocs()
    {
        // Shell execution lets the system open the link with its default handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://docs.typesafe.ai/introduction") { UseShellExecute = true }); }
        catch { /* The settings page remains usable without a browser. */ }
    }
    private static Jev Load()
    {
        try
        {
            // A null snapshot parses as an empty object, which leads to the defaults below.
            using var document = JsonDocument.Parse(NativeCore.AugmentationJson() ?? "{}");
            if (document.RootElement.TryGetProperty("augmentations", out var list)) foreach (var item in list.EnumerateArray())
            {
                // A missing or non-string property reads as "".
                string Text(string name) => item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                // Only the entry whose id is "jev" counts, and enabled is true only for a literal
                // JSON true.
                if (item.TryGetProperty("id", out var id) && id.GetString() == "jev")
                    return new(item.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True, AgentAugmentationPolicy.DisplayReference(Text("credential_ref")), AgentAugmentationPolicy.NormalizeModel(Text("model")), AgentAugmentationPolicy.NormalizeMode(Text("mode")), Text("status"), Text("detail"));
            }
        }
        catch { }
        // Defaults are used when there is no matching entry or when parsing throws.
        return new(false, "", "jev-latest", "observe", "not_configured", "");
    }
    private sealed record Jev(bool Enabled, string CredentialRef, string Model, string Mode, string Status, string Detail);
    private static (bool Unlocked, IReadOnlyList<string> Names) Vault()
    {
        try
        {
            using var document = JsonDocument.Parse(NativeCore.SecurityJson() ?? "{}");
            // Any value other than JSON true counts as locked.
            var unlocked = document.RootElement.TryGetProperty("unlocked", out var value) && value.ValueKind == JsonValueKind.True;
            var results = new List<string>();
            // Names are listed only when unlocked, so a locked vault gives an empty list and the
            // credential row falls back to a text field.
            if (unlocked && document.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var item in items.EnumerateArray()) if (item.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String) results.Add(name.GetString() ?? "");
            // Drops empty names and duplicates, so the combo box has no blank entry or repeats.
            return (unlocked, results.Where(n => n.Length > 0).Distinct().ToList());
        }
        catch { return (false, Array.Empty<string>()); }
    }
}
