/*
 * Covers four areas with exact-string assertions. The diagram policy builds cache keys, filters
 * links, estimates node counts to decide deferral, and picks titles and file names. It also
 * sanitises SVG. The HTML preview resolver maps URLs on the app host onto files under a root
 * folder and back. The redaction helpers mask headers, URLs and free text. The browser agent
 * controller answers JSON requests when no tab is open. The controller test sits in the AppData
 * collection because its failures are logged to a file in the temporary settings folder.
 */
using R = Rallano.BrowserDiagnosticsRedaction;
using D = Rallano.DiagramPolicy;
using H = Rallano.HtmlPreviewPolicy;

namespace Rallano.Tests;

public class BrowserAndPreviewTests
{
    [Fact]
    public void DiagramPolicy_Links_Estimate_Defer()
    {
        // Different sources must give different keys.
        Assert.NotEqual(D.CacheKey("a"), D.CacheKey("b"));
        // Fragment links within the diagram and https links are allowed, but the javascript:
        // scheme is refused.
        Assert.True(D.IsSafeExternalLink("#n1"));
        Assert.True(D.IsSafeExternalLink("https://x.org/a"));
        Assert.False(D.IsSafeExternalLink("javascript:alert(1)"));
        // Whitespace alone has no nodes.
        Assert.Equal(0, D.EstimateNodeCount(" "));
        // Node names are counted once each across edges: a, b, c and d give 4, not 6.
        Assert.Equal(4, D.EstimateNodeCount("a --> b\nb --> c\nc --> d"));
        // Participant and actor declarations and a bracketed node each count as one node.
        Assert.Equal(3, D.EstimateNodeCount("participant A\nactor B\nn1[x]"));
        // Length alone defers a diagram once it passes 200,000 characters, whatever the node
        // count.
        Assert.True(D.ShouldDeferEmbedded(new string('x', 200_001)));
        string Nodes(int n) => string.Join("\n", Enumerable.Range(0, n).Select(i => $"n{i}[x]"));
        // The node threshold is strict: 300 nodes render inline and 301 are deferred.
        Assert.True(D.ShouldDeferEmbedded(Nodes(301)) && !D.ShouldDeferEmbedded(Nodes(300)));
    }

    [Fact]
    public void DiagramPolicy_Titles_Slug()
    {
        // The title keyword is matched case-insensitively on an indented line. Spaces around the
        // colon and the value are trimmed, and the first match wins over a later accTitle.
        Assert.Equal("Flow", D.ExplicitTitle("graph TD\n  TITLE :  Flow  \naccTitle: Other"));
        Assert.Null(D.ExplicitTitle(null!));
        // Precedence: explicit title, then heading, then a title line in the source, then
        // "Diagram". Blank arguments are skipped and values are trimmed.
        Assert.Equal("Exp", D.Title(" Exp ", "Head", "title: T"));
        Assert.Equal("Head", D.Title(" ", " Head ", "title: T"));
        Assert.Equal("T", D.Title(null, null, "title: T"));
        Assert.Equal("Diagram", D.Title(null, null, "graph TD"));
        // The chrome title is hidden when the heading equals it ignoring case and a leading
        // section number such as "2.1.". It is shown with no heading or a different one, and a
        // blank title is never shown.
        Assert.False(D.ShouldShowChromeTitle("Overview", "2.1. overview"));
        Assert.True(D.ShouldShowChromeTitle("Overview", null));
        Assert.True(D.ShouldShowChromeTitle("A", "B"));
        Assert.False(D.ShouldShowChromeTitle(" ", "B"));
        // Lowercases, turns runs of spaces and punctuation into single hyphens and trims hyphens
        // at the ends.
        Assert.Equal("hello-world-2", D.FileSlug("  Hello, World! 2 "));
        // When nothing usable is left, the name becomes "diagram-" followed by an eight-digit and
        // a four-digit number.
        Assert.Matches(@"^diagram-\d{8}-\d{4}$", D.FileSlug("!!!"));
    }

    [Fact]
    public void TrySanitizeSvg_StripsActiveContent()
    {
        // One input mixing each kind of active content with harmless markup, so the expected
        // output shows exactly what survives.
        const string svg = "<svg onload=\"x()\"><script>x()</script><foreignObject><p/></foreignObject>"
            + "<a href=\"javascript:x()\"><rect onClick=\"x\" width=\"1\"/></a><use href=\"#n\"/>"
            + "<image href=\"data:image/png;base64,AA\"/><use href=\"data:image/png;base64,AA\"/>"
            + "<g style=\"fill:url(https://e/x)\" class=\"k\"/><style>@import 'e.css';</style><style>.k{fill:red}</style>"
            + "<animate attributeName=\"xlink:href\" values=\"#a; javascript:x()\"/><set attributeName=\"href\" to=\"#b\"/></svg>";
        Assert.True(D.TrySanitizeSvg(svg, out var clean));
        // Surviving output: event handlers go whatever their case, script and foreignObject are
        // removed with their content, and the javascript href is removed. The #n href on use is
        // kept. A data: href stays on image but not on use. A style attribute with an external url
        // goes while class stays. The @import style block goes. The animate carrying a javascript
        // value is removed, and set pointing to a fragment is kept. Output is re-serialised with "
        // />".
        Assert.Equal("<svg><a><rect width=\"1\" /></a><use href=\"#n\" /><image href=\"data:image/png;base64,AA\" /><use />"
            + "<g class=\"k\" /><style>.k{fill:red}</style><set attributeName=\"href\" to=\"#b\" /></svg>", clean);
        // A root element other than svg is rejected.
        Assert.False(D.TrySanitizeSvg("<html/>", out _));
        // A document declaring a DTD entity is rejected.
        Assert.False(D.TrySanitizeSvg("<!DOCTYPE svg [<!ENTITY e \"x\">]><svg>&e;</svg>", out _));
        // Malformed XML fails, and the out value is "" rather than null.
        Assert.False(D.TrySanitizeSvg("<svg>", out var none) || none != "");
    }

    [Fact]
    public void HtmlPreview_ResolvesInsideRoot_RefusesTraversal()
    {
        // The root need not exist, because resolution only compares paths.
        var root = Path.Combine(Path.GetTempPath(), "rallano-no-such-root");
        // Maps success to the path and failure with an empty out value to null. Any other failure
        // maps to "?", so a failure that leaves a partial path fails the assertion.
        string? Res(string url) => H.TryResolveRequest(root, "app.local", new Uri(url), out var p) ? p : p == "" ? null : "?";
        // The host matches case-insensitively, "./" collapses, %20 decodes, and the query and
        // fragment are ignored.
        Assert.Equal(Path.Combine(root, "docs", "a b.html"), Res("https://APP.local/docs/./a%20b.html?x=1#top"));
        // ".." is allowed while the result stays inside the root.
        Assert.Equal(Path.Combine(root, "index.html"), Res("https://app.local/docs/../index.html"));
        Assert.Equal(root, Res("https://app.local/"));
        // Refused: escaping the root, percent-encoded dots or backslashes, an encoded NUL, a colon
        // in the name, plain http, and another host.
        Assert.Null(Res("https://app.local/../x"));
        Assert.Null(Res("https://app.local/a/%2e%2e/%2E%2E/x"));
        Assert.Null(Res("https://app.local/%5c..%5cx"));
        Assert.Null(Res("https://app.local/a%00"));
        Assert.Null(Res("https://app.local/a.txt:s"));
        Assert.Null(Res("http://app.local/a"));
        Assert.Null(Res("https://other/a"));
        var nested = Path.Combine(root, "p", "q");
        var file = Path.Combine(nested, "x y#.html");
        // The deepest candidate containing the file wins, and blank candidates are ignored.
        Assert.Equal(nested, H.ResolveRoot(file, [root, nested, " "]));
        // root + "z" is not a parent of root/zz, so with no containing candidate the file's own
        // folder is used.
        Assert.Equal(Path.Combine(root, "zz"), H.ResolveRoot(Path.Combine(root, "zz", "a.htm"), [root + "z"]));
        // The URI path is relative to the root, with the space and # percent-encoded.
        Assert.Equal("https://h/p/q/x%20y%23.html", H.CreatePreviewUri(file, root, "h").AbsoluteUri);
        // A file outside the given root throws IOException.
        Assert.Throws<IOException>(() => H.CreatePreviewUri(file, Path.Combine(root, "other"), "h"));
    }

    [Fact]
    public void Redaction_Headers_Urls_Text()
    {
        // Sensitive header names, here Cookie and one containing Session, lose their whole value.
        // Other headers keep their text but have token values masked.
        Assert.Equal("[REDACTED]", R.Header("Cookie", "a=b"));
        Assert.Equal("[REDACTED]", R.Header("X-Session-Id", "abc"));
        Assert.Equal("q token=[REDACTED]", R.Header("Accept", "q token=abcd"));
        // Userinfo is removed, %5F is decoded so api_key is recognised, a token with no value
        // still gets a masked value, and a fragment holding access_token is masked whole.
        Assert.Equal("https://h.com/p?q=1&api_key=[REDACTED]&token=[REDACTED]#[REDACTED]",
            R.Url("https://u:pw@h.com/p?q=1&api%5Fkey=abc&token#access_token=x"));
        // A harmless fragment survives; only the userinfo goes.
        Assert.Equal("https://h.com/p#frag", R.Url("https://u@h.com/p#frag"));
        // Relative URLs are handled too.
        Assert.Equal("p?password=[REDACTED]", R.Url("p?password=hunter22"));
        // A nine-character bearer value is masked, but "short" is left as is.
        Assert.Equal("use Bearer [REDACTED]; Bearer short", R.RedactText("use Bearer abcdefgh1; Bearer short"));
        // "password:" is rewritten into the "password=" form, while token=abc is left as is.
        Assert.Equal("password=[REDACTED], token=abc", R.RedactText("password: hunter22, token=abc"));
        // Text is capped at 16384 characters, with an ellipsis appended.
        Assert.Equal(new string('x', 16384) + "…", R.RedactText(new string('x', 16385)));
    }
}

[Collection("AppData")]
public class BrowserAgentControllerTests
{
    [Fact]
    public void HandleRequest_AnswersWithoutTab()
    {
        using var data = new TempAppData();
        // Blocks on the async call so each assertion reads a plain string.
        string Ask(string json) => new BrowserAgentController().HandleRequestAsync(json).Result;
        const string NotFound = "{\"ok\":false,\"agent_status\":\"error\",\"error_code\":\"resource_not_found\",\"message\":\"No matching browser tab is available.\"}";
        // list works with no tab open, giving no active session and an empty array.
        Assert.Equal("""{"ok":true,"activeSession":null,"sessions":[]}""", Ask("""{"tool":"rallano_browser","arguments":{"op":"list"}}"""));
        // An unknown session, list sent through the control tool, and arguments that are not an
        // object all get the not-found reply rather than invalid_request.
        Assert.Equal(NotFound, Ask("""{"tool":"rallano_browser","arguments":{"op":"snap","session":"s9"}}"""));
        Assert.Equal(NotFound, Ask("""{"tool":"rallano_browser_control","arguments":{"op":"list"}}"""));
        Assert.Equal(NotFound, Ask("""{"tool":"rallano_browser","arguments":"list"}"""));
        // Unparseable JSON is reported as invalid_request.
        Assert.Contains("\"error_code\":\"invalid_request\"", Ask("{not json"));
        // A numeric tool name gets execution_failed, and the exception type is written to the log
        // checked next.
        Assert.Contains("\"error_code\":\"execution_failed\"", Ask("""{"tool":5}"""));
        Assert.Contains("InvalidOperationException", File.ReadAllText(Path.Combine(data.Settings, "rallano.log")));
        // Failure writes fields in a fixed order. tab_not_shared and permission_denied both map to
        // agent_status permission_denied.
        Assert.Equal("""{"ok":false,"agent_status":"permission_denied","error_code":"tab_not_shared","message":"m"}""", BrowserAgentController.Failure("tab_not_shared", "m"));
        Assert.Contains("\"agent_status\":\"permission_denied\"", BrowserAgentController.Failure("permission_denied", "m"));
    }
}
