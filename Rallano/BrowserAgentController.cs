/*
 * Routes an agent's browser tool requests, given as JSON with a "tool" name and an "arguments"
 * object, to the WebPreviewHost registered under the requested or active session id, and always
 * answers with a JSON string. Hosts must be registered before requests can reach them. The only
 * operation handled here is a listing of shared tabs; every other request passes sharing and
 * control checks and is then handed to the host. Bad JSON and thrown exceptions become structured
 * failures built by Failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Rallano;

sealed class BrowserAgentController
{
    /// <summary>
    /// Session ids are matched case-sensitively, and registering a second host with the same id
    /// replaces the first.
    /// </summary>
    private readonly Dictionary<string, WebPreviewHost> _sessions =
        new(StringComparer.Ordinal);
    private string _activeSessionId;

    internal void Register(WebPreviewHost host) => _sessions[host.Session.Id] = host;

    internal void Unregister(WebPreviewHost host)
    {
        _sessions.Remove(host.Session.Id);
        // Clears the active id so listings stop reporting a tab that is gone.
        if (_activeSessionId == host.Session.Id) _activeSessionId = null;
    }

    /// <summary>
    /// A null host clears the active session.
    /// </summary>
    internal void SetActive(WebPreviewHost host) => _activeSessionId = host?.Session.Id;

    internal async Task<string> HandleRequestAsync(string requestJson)
    {
        try
        {
            using var document = JsonDocument.Parse(requestJson);
            JsonElement root = document.RootElement;
            // A missing or null "tool" becomes "". A non-string value makes GetString throw, which
            // the general catch turns into execution_failed.
            string tool = root.TryGetProperty("tool", out JsonElement toolElement)
                ? toolElement.GetString() ?? ""
                : "";
            // The default JsonElement has ValueKind Undefined, so missing or non-object arguments
            // read as having no op and no session.
            JsonElement args = root.TryGetProperty("arguments", out JsonElement argsElement) &&
                argsElement.ValueKind == JsonValueKind.Object
                    ? argsElement
                    : default;
            string op = args.ValueKind == JsonValueKind.Object &&
                args.TryGetProperty("op", out JsonElement opElement)
                    ? opElement.GetString() ?? ""
                    : "";
            // A listing is answered before any session lookup, so it works even when no tab is
            // registered or active.
            if (tool == "rallano_browser" && op == "list") return ListSessions().ToJsonString();

            string requestedSession = args.ValueKind == JsonValueKind.Object &&
                args.TryGetProperty("session", out JsonElement sessionElement)
                    ? sessionElement.GetString() : null;
            // A missing or blank session falls back to the active tab. If that is also unset, the
            // lookup below fails with resource_not_found.
            string sessionId = string.IsNullOrWhiteSpace(requestedSession)
                ? _activeSessionId : requestedSession;
            if (string.IsNullOrWhiteSpace(sessionId) ||
                !_sessions.TryGetValue(sessionId, out WebPreviewHost host))
            {
                return Failure("resource_not_found", "No matching browser tab is available.");
            }

            // Sharing is checked first. Read-only tools on a shared tab pass, and only
            // rallano_browser_control also needs control enabled.
            if (!host.AgentShared)
                return Failure("tab_not_shared", "This browser tab is not shared with the agent.");
            if (tool == "rallano_browser_control" && !host.AgentControlEnabled)
                return Failure("permission_denied", "Browser control is disabled for this tab.");
            // The tool, op and arguments reach the host unchecked beyond these gates.
            return await host.HandleAgentRequestAsync(tool, op, args);
        }
        catch (JsonException)
        {
            return Failure("invalid_request", "The browser request was not valid JSON.");
        }
        catch (Exception ex)
        {
            App.Log("Browser agent request failed: " + ex);
            return Failure("execution_failed", "The browser operation failed.");
        }
    }

    private JsonObject ListSessions()
    {
        var sessions = new JsonArray();
        // Unshared tabs are left out of the listing. The active id is reported only if it is still
        // registered and shared, otherwise null.
        foreach (WebPreviewHost host in _sessions.Values.Where(host => host.AgentShared))
            sessions.Add(host.AgentMetadata());

        string active = _activeSessionId != null &&
            _sessions.TryGetValue(_activeSessionId, out WebPreviewHost activeHost) &&
            activeHost.AgentShared ? _activeSessionId : null;
        return new JsonObject
        {
            ["ok"] = true,
            ["activeSession"] = active,
            ["sessions"] = sessions
        };
    }

    /// <summary>
    /// agent_status collapses the codes. For example, "tab_not_shared" yields agent_status
    /// "permission_denied" with error_code "tab_not_shared", while "resource_not_found" yields
    /// "error".
    /// </summary>
    internal static string Failure(string code, string message) =>
        new JsonObject
        {
            ["ok"] = false,
            ["agent_status"] =
                code == "permission_denied" || code == "tab_not_shared"
                    ? "permission_denied" : "error",
            ["error_code"] = code,
            ["message"] = message
        }.ToJsonString();
}
