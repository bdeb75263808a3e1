/*
 * Header, Url and RedactText form three entry points that share one list of sensitive words.
 * Header and Url handle structured parts themselves and fall back to RedactText for free text.
 * Matching is a case-insensitive substring test, so a query name such as "sessionId" or
 * "oauth_state" counts as sensitive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rallano;

/// <summary>
/// Redaction that browser console / lifecycle collectors apply to text before
/// caching it: sensitive headers, credential-bearing URL parts and secret-like
/// assignments in diagnostic output are replaced with a marker.
/// </summary>
static partial class BrowserDiagnosticsRedaction
{
    private static readonly string[] SensitiveNames =
    {
        "token", "secret", "password", "passwd", "api_key", "apikey",
        "access_key", "signature", "credential", "session", "auth"
    };

    private static readonly HashSet<string> SensitiveHeaders =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "authorization", "proxy-authorization", "cookie", "set-cookie",
            "x-api-key", "x-auth-token", "x-csrf-token", "x-xsrf-token"
        };

    /// <summary>
    /// Any header whose name is listed or contains a sensitive word is replaced whole. Other header
    /// values only get text redaction.
    /// </summary>
    internal static string Header(string name, string value) =>
        SensitiveHeaders.Contains(name) ||
        SensitiveNames.Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase))
            ? "[REDACTED]" : RedactText(value);

    internal static string Url(string value)
    {
        // Relative or non-URL strings get text redaction only.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri)) return RedactText(value);
        try
        {
            // User name and password are always stripped.
            var builder = new UriBuilder(uri) { UserName = "", Password = "" };
            if (SensitiveNames.Any(part =>
                    builder.Fragment.Contains(part, StringComparison.OrdinalIgnoreCase)))
                builder.Fragment = "[REDACTED]";
            string query = uri.Query;
            // With no query, or a bare "?", there is nothing to scan.
            if (query.Length <= 1) return builder.Uri.AbsoluteUri;
            string[] parts = query[1..].Split('&', StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < parts.Length; index++)
            {
                int equals = parts[index].IndexOf('=');
                // The name is unescaped before matching, so percent-encoded names are caught. A
                // part without "=" is also rewritten as name=[REDACTED].
                string name = Uri.UnescapeDataString(
                    equals < 0 ? parts[index] : parts[index][..equals]);
                if (SensitiveNames.Any(part =>
                        name.Contains(part, StringComparison.OrdinalIgnoreCase)))
                    parts[index] = Uri.EscapeDataString(name) + "=[REDACTED]";
            }
            builder.Query = string.Join("&", parts);
            return builder.Uri.AbsoluteUri;
        }
        catch
        {
            // If rebuilding throws, the query and fragment are dropped entirely.
            return uri.GetLeftPart(UriPartial.Path);
        }
    }

    internal static string RedactText(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        // Bearer tokens are handled first and keep their "Bearer " prefix. Only tokens of 8 or
        // more characters match.
        string redacted = BearerPattern().Replace(value, "$1[REDACTED]");
        // Values shorter than 4 characters stay as they are. For example, "password: hunter22"
        // becomes "password=[REDACTED]", with the name kept and the separator turned into "=".
        redacted = AssignmentPattern().Replace(redacted, "$1=[REDACTED]");
        // Text is cut to 16384 characters only after redaction, so the cut cannot stop a secret
        // from being matched.
        return redacted.Length > 16 * 1024
            ? redacted[..(16 * 1024)] + "…"
            : redacted;
    }

    [GeneratedRegex(@"(?i)\b(bearer\s+)[A-Za-z0-9._~+/=-]{8,}")]
    private static partial Regex BearerPattern();
    [GeneratedRegex(@"(?i)\b(token|secret|password|passwd|api[_-]?key|access[_-]?key|credential|session(?:id)?|auth(?:orization)?|cookie|set-cookie)\s*[:=]\s*[""']?[^""'\s,;&]{4,}")]
    private static partial Regex AssignmentPattern();
}
