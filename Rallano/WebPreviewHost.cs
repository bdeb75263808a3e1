/*
 * Hosts one browser tab in a WebView2 and answers agent requests against it. The constructor
 * starts WebView2 setup and keeps that task in _ready, and every agent request awaits it before
 * touching CoreWebView2, so early requests wait instead of failing. For a local HTML session,
 * requests to the virtual host are intercepted and answered from files under the session root,
 * with a content type chosen from the file extension. Agent calls made off the UI thread are
 * queued onto the dispatcher. Navigation ops wait for the matching NavigationCompleted event
 * before they report the new page state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Rallano;

internal enum WebPreviewMode
{
    /// <summary>A local HTML file served from <see cref="WebPreviewSession.RootPath"/>.</summary>
    LocalHtml,
    /// <summary>
    /// Any other page; the constructor leaves Session.CurrentUri as the caller set it.
    /// </summary>
    Web
}

/// <summary>
/// A browser tab: a WebView2 showing the session's current URL. Local HTML previews are served
/// through <see cref="HtmlPreviewPolicy"/> under a virtual https host.
/// </summary>
internal sealed class WebPreviewHost : UserControl
{
    private const string PreviewHostName = "preview.example";
    private readonly WebView2 _webView = new();
    /// <summary>
    /// Completes when WebView2 setup ends; a setup failure stays in this task, so each later agent
    /// request rethrows it from HandleOnUiAsync.
    /// </summary>
    private readonly Task _ready;
    /// <summary>
    /// Title of the last completed navigation, empty until the first one finishes; read only by
    /// AgentMetadata.
    /// </summary>
    private string _title = "";

    internal WebPreviewSession Session { get; }
    internal bool AgentShared { get; set; }
    internal bool AgentControlEnabled { get; set; }

    internal WebPreviewHost(WebPreviewSession session)
    {
        Session = session;
        // Only local sessions get their URI rewritten here, to the virtual-host form that
        // ServeLocalFile answers; this happens before InitializeAsync reads CurrentUri.
        if (session.Mode == WebPreviewMode.LocalHtml)
            session.CurrentUri = HtmlPreviewPolicy.CreatePreviewUri(
                session.SourcePath, session.RootPath, PreviewHostName);
        Content = _webView;
        // Keeps the session's URI and title in step with whatever page finished loading, including
        // links the user follows, so AgentMetadata can report the current page without querying
        // CoreWebView2.
        _webView.NavigationCompleted += (_, _) =>
        {
            if (_webView.Source != null) Session.CurrentUri = _webView.Source;
            _title = _webView.CoreWebView2?.DocumentTitle ?? "";
        };
        _ready = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            await _webView.EnsureCoreWebView2Async();
            if (Session.Mode == WebPreviewMode.LocalHtml)
            {
                // The filter and handler are registered before Source is set, so the very first
                // request to the virtual host is already answered from disk.
                _webView.CoreWebView2.AddWebResourceRequestedFilter(
                    $"https://{PreviewHostName}/*", CoreWebView2WebResourceContext.All);
                _webView.CoreWebView2.WebResourceRequested += ServeLocalFile;
            }
            _webView.Source = Session.CurrentUri;
        }
        catch (Exception ex)
        {
            // The rethrow leaves the failure in _ready as well as in the log.
            App.Log("Browser tab failed to start: " + ex);
            throw;
        }
    }

    private void ServeLocalFile(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        CoreWebView2Environment environment = sender.Environment;
        // A request URI that HtmlPreviewPolicy cannot map to a path, or a mapped path that names
        // no existing file, gets an empty 404 response.
        if (!HtmlPreviewPolicy.TryResolveRequest(
                Session.RootPath, PreviewHostName, new Uri(e.Request.Uri), out string path) ||
            !File.Exists(path))
        {
            e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        // The last argument is WebView2's raw header block, here a single "Name: value" line.
        e.Response = environment.CreateWebResourceResponse(
            File.OpenRead(path).AsRandomAccessStream(), 200, "OK",
            "Content-Type: " + ContentType(path));
    }

    /// <summary>
    /// The extension match ignores case, so "page.HTML" gets text/html; any unlisted extension
    /// falls back to application/octet-stream.
    /// </summary>
    private static string ContentType(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" or ".mjs" => "text/javascript; charset=utf-8",
            ".json" => "application/json",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".ico" => "image/x-icon",
            ".wasm" => "application/wasm",
            ".woff2" => "font/woff2",
            _ => "application/octet-stream"
        };

    /// <summary>How the tab appears in the agent's session list.</summary>
    internal JsonNode AgentMetadata() => new JsonObject
    {
        ["session"] = Session.Id,
        ["title"] = BrowserDiagnosticsRedaction.RedactText(_title),
        ["url"] = Session.CurrentUri == null ? null : BrowserDiagnosticsRedaction.Url(Session.CurrentUri.AbsoluteUri),
        ["control"] = AgentControlEnabled
    };

    /// <summary>
    /// Reading ops ("state", "text") belong to rallano_browser; "navigate", "reload" and "back"
    /// to rallano_browser_control, whose permission the controller has already checked.
    /// </summary>
    internal Task<string> HandleAgentRequestAsync(string tool, string op, JsonElement args)
    {
        // On the UI thread the request runs directly; otherwise it is queued to the dispatcher,
        // and the returned task completes with its result or its exception.
        if (DispatcherQueue.HasThreadAccess) return HandleOnUiAsync(tool, op, args);
        var completion = new TaskCompletionSource<string>();
        // The element is cloned because the caller's JsonDocument may be disposed before the
        // queued work runs.
        JsonElement ownedArgs = args.ValueKind == JsonValueKind.Undefined ? args : args.Clone();
        if (!DispatcherQueue.TryEnqueue(async () =>
            {
                try { completion.SetResult(await HandleOnUiAsync(tool, op, ownedArgs)); }
                catch (Exception ex) { completion.SetException(ex); }
            }))
            throw new InvalidOperationException("The browser tab's UI thread is gone.");
        return completion.Task;
    }

    private async Task<string> HandleOnUiAsync(string tool, string op, JsonElement args)
    {
        await _ready;
        // Not null here, because _ready has completed without error.
        CoreWebView2 core = _webView.CoreWebView2;
        switch (tool, op)
        {
            case ("rallano_browser", "state"):
                return State().ToJsonString();
            case ("rallano_browser", "text"):
                // ExecuteScriptAsync returns its result JSON-encoded, so body text Hi arrives as
                // "\"Hi\"" and is deserialized back to Hi before redaction.
                string json = await core.ExecuteScriptAsync(
                    "document.body ? document.body.innerText : ''");
                JsonObject result = State();
                result["text"] = BrowserDiagnosticsRedaction.RedactText(
                    JsonSerializer.Deserialize<string>(json) ?? "");
                return result.ToJsonString();
            case ("rallano_browser_control", "navigate"):
                // A missing args object, a missing url or a url that is not a string all become
                // "", which the check below rejects.
                string url = args.ValueKind == JsonValueKind.Object &&
                    args.TryGetProperty("url", out JsonElement urlElement) &&
                    urlElement.ValueKind == JsonValueKind.String ? urlElement.GetString() ?? "" : "";
                // Only absolute http or https targets pass: a bare host with no scheme fails
                // TryCreate, and a file URI fails the scheme test.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? target) ||
                    (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                    return BrowserAgentController.Failure("invalid_request", "Navigate needs an absolute http or https url.");
                return await NavigateAsync(() => core.Navigate(target.AbsoluteUri));
            case ("rallano_browser_control", "reload"):
                return await NavigateAsync(core.Reload);
            case ("rallano_browser_control", "back"):
                if (!core.CanGoBack)
                    return BrowserAgentController.Failure("invalid_request", "This tab has no earlier page.");
                return await NavigateAsync(core.GoBack);
            default:
                return BrowserAgentController.Failure("invalid_request", $"{tool} does not support '{op}'.");
        }
    }

    /// <summary>
    /// Subscribes before calling start, so a quick NavigationCompleted is not missed. The first
    /// completion after that becomes the result, because TrySetResult ignores later ones: success
    /// gives a fresh State() and failure gives a navigation_failed reply carrying the web error
    /// status. WaitAsync throws TimeoutException after 30 seconds, and the finally block
    /// unsubscribes in every case.
    /// </summary>
    private async Task<string> NavigateAsync(Action start)
    {
        var completed = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>();
        void OnCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs e) =>
            completed.TrySetResult(e);
        _webView.NavigationCompleted += OnCompleted;
        try
        {
            start();
            CoreWebView2NavigationCompletedEventArgs e =
                await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
            return e.IsSuccess
                ? State().ToJsonString()
                : BrowserAgentController.Failure("navigation_failed", $"The page did not load ({e.WebErrorStatus}).");
        }
        finally
        {
            _webView.NavigationCompleted -= OnCompleted;
        }
    }

    /// <summary>
    /// Reads the URL and title straight from CoreWebView2, so the result reflects the page at call
    /// time; both values are redacted before they leave the tab.
    /// </summary>
    private JsonObject State() => new()
    {
        ["ok"] = true,
        ["session"] = Session.Id,
        ["url"] = BrowserDiagnosticsRedaction.Url(_webView.CoreWebView2.Source),
        ["title"] = BrowserDiagnosticsRedaction.RedactText(_webView.CoreWebView2.DocumentTitle)
    };
}
