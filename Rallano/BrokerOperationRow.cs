/*
 * Builds a flat, init-only row for one brokered operation from a JSON element. It reads fields the
 * same default-on-mismatch way as the approval row, and adds the operation's own id, state and
 * result as strings.
 */
using System.Text.Json;

namespace Rallano
{
    /// <summary>
    /// One brokered operation, linked to its approval. Distinct from the approval-decision row.
    /// </summary>
    internal sealed class BrokerOperationRow
    {
        public string OperationId { get; init; } = "";
        public string ApprovalId { get; init; } = "";
        public string ThreadId { get; init; } = "";
        public string Capability { get; init; } = "";
        public string Connection { get; init; } = "";
        public string ActionClass { get; init; } = "";
        public string ToolName { get; init; } = "";
        public string Preview { get; init; } = "";
        public string Arguments { get; init; } = "";
        /// <summary>
        /// Int32 only, as in the approval row: an absent, fractional or out-of-range
        /// argumentsOmitted reads as 0.
        /// </summary>
        public int ArgumentsOmitted { get; init; }
        /// <summary>
        /// State and Result stay raw strings; an unset or non-string value becomes "" rather than a
        /// parsed status.
        /// </summary>
        public string State { get; init; } = "";
        public string Result { get; init; } = "";

        /// <summary>
        /// Throws InvalidOperationException if item is not a JSON object, because TryGetProperty
        /// requires one.
        /// </summary>
        public static BrokerOperationRow Parse(JsonElement item) => new()
        {
            OperationId = Str(item, "operationId"),
            ApprovalId = Str(item, "approvalId"),
            ThreadId = Str(item, "threadId"),
            Capability = Str(item, "capability"),
            Connection = Str(item, "connection"),
            ActionClass = Str(item, "actionClass"),
            ToolName = Str(item, "toolName"),
            Preview = Str(item, "preview"),
            Arguments = Str(item, "arguments"),
            ArgumentsOmitted = item.TryGetProperty("argumentsOmitted", out var omitted) && omitted.ValueKind == JsonValueKind.Number && omitted.TryGetInt32(out var count) ? count : 0,
            State = Str(item, "state"),
            Result = Str(item, "result"),
        };

        /// <summary>
        /// Same rule as ApprovalRow.Str: a missing, null or non-string property gives "".
        /// </summary>
        private static string Str(JsonElement root, string name) =>
            root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() ?? ""
                : "";
    }
}
