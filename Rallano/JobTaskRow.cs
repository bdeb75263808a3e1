namespace Rallano
{
    /// <summary>
    /// One task of a brokered job.
    /// </summary>
    internal sealed class JobTaskRow
    {
        public string TaskId { get; init; } = "";
        public string Kind { get; init; } = "";
        /// <summary>
        /// Defaults to "unknown", not empty, so a row without a state still shows one.
        /// </summary>
        public string State { get; init; } = "unknown";
        public string Summary { get; init; } = "";
        public bool Stoppable { get; init; }
    }
}
