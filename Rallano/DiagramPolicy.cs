/*
 * Decides how embedded diagrams are cached, titled, file-named and whether rendering should be
 * deferred, and sanitizes rendered SVG. Cache keys hash the renderer and theme constants together
 * with the source. Title selection and chrome-title display use the same heading normalization.
 * TrySanitizeSvg parses the SVG, removes the listed elements, then walks the remaining elements
 * and strips event attributes, disallowed links and unsafe CSS, using IsSafeExternalLink and the
 * two private checks.
 */
using System.Xml;
using System.Xml.Linq;

namespace Rallano;

internal static class DiagramPolicy
{
    public const string RendererVersion = "vendored-mermaid-2026-09";
    public const string ThemeVersion = "rallano-diagram-v2";
    public const int EmbeddedNodeLimit = 300;
    public const int SourceLengthLimit = 200_000;
    private static readonly HashSet<string> RemovedElements = new(StringComparer.OrdinalIgnoreCase) { "script", "foreignObject", "iframe", "object", "embed", "audio", "video" };

    /// <summary>
    /// Newline separators keep the three parts distinct in the hash input, and changing
    /// RendererVersion or ThemeVersion gives the same source a new key.
    /// </summary>
    public static string CacheKey(string source) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(RendererVersion + "\n" + ThemeVersion + "\n" + source)));

    public static bool IsSafeExternalLink(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Fragment links such as "#node1" point into the current document and are accepted without
        // parsing.
        if (value.StartsWith('#')) return true;
        // Only absolute http and https URIs pass; relative paths fail TryCreate, and other schemes
        // fail the scheme test.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    // Cheap estimate from node-like lines and edge arrows; used to defer
    // large live previews.
    public static int EstimateNodeCount(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return 0;
        var nodes = System.Text.RegularExpressions.Regex.Matches(source, @"(?m)^\s*(?:[A-Za-z_][\w-]*)\s*(?:\[|\(|\{|>|:::)|^\s*(?:participant|actor|class|state)\s+\S+");
        var edges = System.Text.RegularExpressions.Regex.Matches(source, @"(?m)(?:-->|---|==>|-.->|->>|-->>|\|\|--|o--|\*--)");
        // Edges plus one approximates the nodes in a chain: "A-->B-->C" matches the node pattern
        // once and the arrow pattern twice, so the estimate is max(1, 3) = 3.
        return Math.Max(nodes.Count, edges.Count + 1);
    }

    /// <summary>
    /// Either limit alone defers the diagram, and the length test runs first, so oversized sources
    /// skip both regex scans.
    /// </summary>
    public static bool ShouldDeferEmbedded(string source) => source.Length > SourceLengthLimit || EstimateNodeCount(source) > EmbeddedNodeLimit;

    public static string? ExplicitTitle(string source)
    {
        // Multiline mode makes ^ and $ match at each line; the first accTitle or title line wins,
        // and a null source is treated as empty.
        var m = System.Text.RegularExpressions.Regex.Match(source ?? "", @"(?im)^\s*(?:accTitle|title)\s*:\s*(.+?)\s*$");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    // Precedence: explicit diagram title, nearest heading above the block,
    // title declared in the source, then "Diagram".
    public static string Title(string? explicitTitle, string? nearestHeading, string source)
        => string.IsNullOrWhiteSpace(explicitTitle) ? (string.IsNullOrWhiteSpace(nearestHeading) ? (ExplicitTitle(source) ?? "Diagram") : nearestHeading.Trim()) : explicitTitle.Trim();

    public static bool ShouldShowChromeTitle(string? explicitTitle, string? nearestHeading)
        => !string.IsNullOrWhiteSpace(explicitTitle) && (string.IsNullOrWhiteSpace(nearestHeading) || !string.Equals(NormalizeHeading(explicitTitle), NormalizeHeading(nearestHeading), StringComparison.OrdinalIgnoreCase));

    private static string NormalizeHeading(string value) => System.Text.RegularExpressions.Regex.Replace(value.Trim(), @"^\d+(\.\d+)*\.\s+", "").Trim();

    public static string FileSlug(string title)
    {
        // Each run of characters outside a-z and 0-9 becomes one hyphen, so "My Flow (v2)" becomes
        // "my-flow-v2"; non-ASCII letters also become hyphens.
        var s = System.Text.RegularExpressions.Regex.Replace(title.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        // A title that has no ASCII letters or digits falls back to a timestamp name.
        return string.IsNullOrWhiteSpace(s) ? "diagram-" + DateTime.Now.ToString("yyyyMMdd-HHmm") : s;
    }

    // Inspect the parsed DOM directly instead of regexing XML.
    public static bool TrySanitizeSvg(string svg, out string sanitized)
    {
        sanitized = "";
        if (string.IsNullOrWhiteSpace(svg) || svg.Length > 5_000_000) return false;
        try
        {
            using var input = new StringReader(svg);
            // Prohibiting DTDs and using no resolver blocks entity expansion and external fetches;
            // malformed or oversized input throws and ends in the catch.
            using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5_000_000 });
            var document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            if (document.Root?.Name.LocalName != "svg") return false;
            // ToArray takes a snapshot of the matches before removal, so the query is not changed
            // while it is being enumerated; removing an element also drops its subtree.
            foreach (var element in document.Descendants().Where(e => RemovedElements.Contains(e.Name.LocalName)).ToArray()) element.Remove();
            foreach (var element in document.DescendantsAndSelf().ToArray())
            {
                foreach (var attribute in element.Attributes().ToArray())
                {
                    var name = attribute.Name.LocalName;
                    // Any attribute whose name starts with "on" is dropped, which covers onclick,
                    // onload and similar handlers.
                    if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase)) { attribute.Remove(); continue; }
                    // An href is kept only if it is a fragment, an http(s) URI, or a data:image/
                    // value on an image element.
                    if (name == "href" || name == "xlink:href")
                    {
                        // Data URIs are permitted only on an image element.
                        if (!(element.Name.LocalName.Equals("image", StringComparison.OrdinalIgnoreCase) && attribute.Value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) && !IsSafeExternalLink(attribute.Value)) attribute.Remove();
                    }
                    if (name.Equals("style", StringComparison.OrdinalIgnoreCase) && HasUnsafeCss(attribute.Value)) attribute.Remove();
                }
                // A style element holding unsafe CSS is removed whole; every other element is
                // checked as an animation that targets href.
                if (element.Name.LocalName.Equals("style", StringComparison.OrdinalIgnoreCase) && HasUnsafeCss(element.Value)) element.Remove();
                else if (HasUnsafeAnimatedLink(element)) element.Remove();
            }
            sanitized = document.ToString(SaveOptions.DisableFormatting);
            return true;
        }
        catch { return false; }
    }

    // Animation elements (animate, set, ...) that target a link attribute must
    // only produce values that would be accepted as a link themselves.
    private static bool HasUnsafeAnimatedLink(XElement element)
    {
        var target = (string?)element.Attribute("attributeName");
        // Only the text after the last colon is compared, so "xlink:href" and "href" both count as
        // link targets.
        if (target is null || !target.Split(':')[^1].Trim().Equals("href", StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var valueName in new[] { "to", "from", "by", "values" })
        {
            var value = (string?)element.Attribute(valueName);
            if (value is null) continue;
            // The values attribute holds a semicolon-separated list, so each non-empty part must
            // pass the link check on its own.
            foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (!IsSafeExternalLink(part)) return true;
        }
        return false;
    }

    private static bool HasUnsafeCss(string css) =>
        css.Contains("@import", StringComparison.OrdinalIgnoreCase) ||
        css.Contains("javascript:", StringComparison.OrdinalIgnoreCase) ||
        System.Text.RegularExpressions.Regex.IsMatch(css, @"url\s*\(\s*['""]?\s*(?:https?:|file:|//)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Starts at the root element, and a document without a root yields no elements.
    /// </summary>
    private static IEnumerable<XElement> DescendantsAndSelf(this XDocument document) => document.Root is null ? Array.Empty<XElement>() : document.Root.DescendantsAndSelf();
}
