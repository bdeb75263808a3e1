/*
 * Turns one approval entry, given as a System.Text.Json element, into a row of init-only
 * properties that are never null. Parse reads strings through Str and checks numbers and flags
 * inline, so a missing or wrongly typed property gives a default instead of an exception.
 */
using System.Text.Json;

namespace Rallano
{
    /// <summary>A pending brokered approval, as the inbox renders it.</summary>
    internal sealed class ApprovalRow
    {
        public string ApprovalId { get; init; } = "";
        public string JobId { get; init; } = "";
        public string ThreadId { get; init; } = "";
        public string Capability { get; init; } = "";
        public string Connection { get; init; } = "";
        public string ActionClass { get; init; } = "";
        public string ToolName { get; init; } = "";
        public string Preview { get; init; } = "";
        public string Arguments { get; init; } = "";
        /// <summary>
        /// Zero when argumentsOmitted is absent, is not a JSON number, or does not fit an Int32;
        /// for example, 2.5 and 3000000000 both give 0.
        /// </summary>
        public int ArgumentsOmitted { get; init; }
        /// <summary>
        /// Both flags are true only for the JSON literal true; a missing property, false, or the
        /// string "true" all give false.
        /// </summary>
        public bool JobScopeAvailable { get; init; }
        public bool Waiting { get; init; }

        /// <summary>
        /// Parses one entry of the broker's approvals list. <c>arguments</c> is the
        /// already-redacted JSON string the broker sends; it is kept as sent.
        /// </summary>
        public static ApprovalRow Parse(JsonElement item)
        {
            // item must be a JSON object, since TryGetProperty throws InvalidOperationException
            // for any other value kind.
            return new ApprovalRow
            {
                ApprovalId = Str(item, "approvalId"),
                JobId = Str(item, "jobId"),
                ThreadId = Str(item, "threadId"),
                Capability = Str(item, "capability"),
                Connection = Str(item, "connection"),
                ActionClass = Str(item, "actionClass"),
                ToolName = Str(item, "toolName"),
                Preview = Str(item, "preview"),
                Arguments = Str(item, "arguments"),
                ArgumentsOmitted = item.TryGetProperty("argumentsOmitted", out var omitted) && omitted.ValueKind == JsonValueKind.Number && omitted.TryGetInt32(out var count) ? count : 0,
                JobScopeAvailable = item.TryGetProperty("jobScopeAvailable", out var jobScope)
                                    && jobScope.ValueKind == JsonValueKind.True,
                Waiting = item.TryGetProperty("waiting", out var waiting) && waiting.ValueKind == JsonValueKind.True,
            };
        }

        /// <summary>
        /// Returns "" when the property is missing, JSON null, or not a string, so a number such as
        /// 42 also becomes "".
        /// </summary>
        private static string Str(JsonElement root, string name) =>
            root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() ?? ""
                : "";
    }
}
