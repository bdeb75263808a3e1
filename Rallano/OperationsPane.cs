/*
 * Shows the plugin surfaces that the native core reports for one scope, as a scrolling column of
 * captions and buttons. SetScope stores the scope id; Refresh then asks the core for that scope's
 * surfaces and rebuilds the column from their sections, cache notes, handoff messages and items.
 * Clicking an item asks the core for that item's detail and replaces the whole column with its
 * title, source, stack frames and actions. Frame buttons raise OpenFileRequested with a file path.
 * Action buttons send an "invoke" or "ask-agent" request back to the core. The list view only
 * returns on the next Refresh.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace Rallano;

/// <summary>
/// Draws the surfaces the core reports for each active plugin in the current scope.
/// </summary>
sealed class OperationsPane : UserControl
{
    /// <summary>
    /// The one container that both Refresh and OpenItem clear and refill, so the list view and the
    /// detail view never appear together.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 8 };
    private string _scopeId = "";
    /// <summary>
    /// Raised with a file path for the host to open; the pane itself opens nothing.
    /// </summary>
    public event System.Action<string>? OpenFileRequested;

    public OperationsPane()
    {
        var grid = new Grid { RowSpacing = 8, Padding = new Thickness(12) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var title = Design.Body("Operations");
        Grid.SetRow(title, 0);
        grid.Children.Add(title);
        var scroller = new ScrollViewer { Content = _body };
        Grid.SetRow(scroller, 1);
        grid.Children.Add(scroller);
        Content = grid;
    }

    public void SetScope(string scopeId) => _scopeId = scopeId ?? "";

    public void Refresh()
    {
        _body.Children.Clear();
        // Here backslashes are doubled and double quotes are dropped rather than escaped, so a
        // scope id a"b is sent as ab; OpenItem builds its requests with Escape instead.
        var request = $"{{\"scope_id\":\"{(_scopeId ?? "").Replace("\\", "\\\\").Replace("\"", "")}\"}}";
        var json = NativeCore.PluginSurfacesJson(request);
        // An empty or blank reply from the core is read as the feature being absent, shown as a
        // single caption.
        if (string.IsNullOrWhiteSpace(json)) { _body.Children.Add(Design.Caption("Operations is unavailable in this build.")); return; }
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.TryGetProperty("navigation", out var nav) && nav.GetArrayLength() > 0)
            _body.Children.Add(Design.Caption("Plugins do not add navigation."));
        // Set as soon as any section exists, even one with no items, so the "no capabilities"
        // caption appears only when no surface has any section at all.
        var rendered = false;
        if (root.TryGetProperty("surfaces", out var surfaces))
            foreach (var surface in surfaces.EnumerateArray())
            {
                if (!surface.TryGetProperty("sections", out var sections)) continue;
                foreach (var section in sections.EnumerateArray())
                {
                    rendered = true;
                    _body.Children.Add(Design.Caption((section.TryGetProperty("title", out var t) ? t.GetString() : "Section") ?? "Section"));
                    // The cache line needs both properties and a non-blank refreshed_at; a null
                    // cache value shows as "cached", giving for example "cached · " followed by
                    // the refresh time.
                    if (section.TryGetProperty("cache", out var cache) &&
                        section.TryGetProperty("refreshed_at", out var refreshed))
                    {
                        var refreshedAt = refreshed.GetString();
                        if (!string.IsNullOrWhiteSpace(refreshedAt))
                            _body.Children.Add(Design.Caption((cache.GetString() ?? "cached") + " · " + refreshedAt));
                    }
                    if (section.TryGetProperty("handoffs", out var handoffs))
                        foreach (var handoff in handoffs.EnumerateArray())
                        {
                            var text = handoff.TryGetProperty("message", out var message)
                                ? message.GetString() : "";
                            if (!string.IsNullOrWhiteSpace(text))
                                _body.Children.Add(Design.Caption(text));
                        }
                    if (section.TryGetProperty("items", out var items))
                        foreach (var item in items.EnumerateArray())
                        {
                            var label = ItemLabel(item);
                            var resource = item.TryGetProperty("resource_id", out var r) ? r.GetString() ?? "" : "";
                            // Each iteration has its own resource local, so each button opens its
                            // own item and not the last one in the loop.
                            _body.Children.Add(Design.GhostButton(label, () => OpenItem(resource), height: 28));
                        }
                }
            }
        if (!rendered) _body.Children.Add(Design.Caption("No operational capabilities for this scope."));
    }

    /// <summary>
    /// A non-blank path short-circuits to OpenFileRequested; otherwise the core is asked for the
    /// detail of resourceId in the current scope, and the column is replaced only if a detail
    /// object comes back.
    /// </summary>
    private void OpenItem(string resourceId, string path = "", string capability = "")
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            OpenFileRequested?.Invoke(path);
            return;
        }
        if (string.IsNullOrWhiteSpace(resourceId)) return;
        var json = NativeCore.PluginSurfacesJson($"{{\"scope_id\":\"{Escape(_scopeId)}\",\"resource_id\":\"{Escape(resourceId)}\"}}");
        if (string.IsNullOrWhiteSpace(json)) return;
        using var doc = JsonDocument.Parse(json);
        // With no detail object the current list stays on screen untouched.
        if (!doc.RootElement.TryGetProperty("detail", out var detail) || detail.ValueKind != JsonValueKind.Object) return;
        _body.Children.Clear();
        _body.Children.Add(Design.Body(detail.TryGetProperty("title", out var title) ? title.GetString() ?? "" : ""));
        var source = detail.TryGetProperty("source", out var s) ? s.GetString() : "";
        if (!string.IsNullOrWhiteSpace(source)) _body.Children.Add(Design.Caption(source));
        if (detail.TryGetProperty("frames", out var frames))
            foreach (var frame in frames.EnumerateArray())
            {
                var frameFile = frame.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
                // The label prefers the full path and falls back to the bare filename, giving for
                // example "app.py:42"; a frame without a line number shows ":0".
                var frameTitle = string.IsNullOrWhiteSpace(frameFile)
                    ? frame.TryGetProperty("filename", out var f) ? f.GetString() : ""
                    : frameFile;
                var line = frame.TryGetProperty("line", out var frameLine) ? frameLine.GetInt32() : 0;
                // Only a frame with a path does anything when clicked; one with just a filename
                // gets a label but an inert button.
                var chosen = frameFile;
                _body.Children.Add(Design.GhostButton(
                    string.IsNullOrWhiteSpace(frameTitle) ? "Open source" : $"{frameTitle}:{line}",
                    () => { if (!string.IsNullOrWhiteSpace(chosen)) OpenFileRequested?.Invoke(chosen); }, height: 28));
            }
        if (detail.TryGetProperty("actions", out var actions))
            foreach (var action in actions.EnumerateArray())
            {
                var actionTitle = action.TryGetProperty("title", out var t) ? t.GetString() ?? "Action" : "Action";
                var actionCapability = action.TryGetProperty("capability", out var cap)
                    ? cap.GetString() ?? "" : "";
                _body.Children.Add(Design.GhostButton(actionTitle, () =>
                {
                    // An action with no capability asks the agent about the scope alone, with no
                    // resource, and adds nothing to the column.
                    if (string.IsNullOrWhiteSpace(actionCapability))
                    {
                        NativeCore.PluginSurfacesAction("ask-agent",
                            $"{{\"scope_id\":\"{Escape(_scopeId)}\"}}", out _);
                        return;
                    }
                    NativeCore.PluginSurfacesAction("invoke",
                        $"{{\"scope_id\":\"{Escape(_scopeId)}\",\"resource_id\":\"{Escape(resourceId)}\",\"capability\":\"{Escape(actionCapability)}\"}}", out var result);
                    // The core's reply, or the action title when the reply is blank, is appended
                    // under the detail so repeated clicks stack their results.
                    _body.Children.Add(Design.Caption(string.IsNullOrWhiteSpace(result) ? actionTitle : result));
                }, height: 28));
            }
    }

    private static string Escape(string? value) => JsonEncodedText.Encode(value ?? "").ToString();

    /// <summary>
    /// Joins the non-blank parts with two spaces in the order title, count, environment, source, so
    /// title "Timeout", event_count "12" and environment "prod" give "Timeout  12  prod". With a
    /// blank title the label starts with the two spaces, and it becomes "Item" only when every part
    /// is blank.
    /// </summary>
    private static string ItemLabel(JsonElement item)
    {
        var title = item.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
        var source = item.TryGetProperty("source", out var s) ? s.GetString() ?? "" : "";
        var count = item.TryGetProperty("event_count", out var c) ? c.GetString() ?? "" : "";
        var environment = item.TryGetProperty("environment", out var e) ? e.GetString() ?? "" : "";
        var value = title;
        if (!string.IsNullOrWhiteSpace(count)) value += "  " + count;
        if (!string.IsNullOrWhiteSpace(environment)) value += "  " + environment;
        if (!string.IsNullOrWhiteSpace(source)) value += "  " + source;
        return string.IsNullOrWhiteSpace(value) ? "Item" : value;
    }
}
