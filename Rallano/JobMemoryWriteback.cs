/*
 * Turns a finished job into a JSON upload payload for the shared memory index, or returns false
 * and leaves the payload empty. The payload records the job's project and title, a one-line
 * summary naming any Test or Build steps that succeeded, and a nested JSON string holding the job
 * id and those tool names.
 */
using System.Text.Json;

namespace Rallano;

internal static class JobMemoryWriteback
{
    internal static bool TryCreatePayload(JobRow job, out string payload)
    {
        payload = "";
        // A job is rejected if its state is not "succeeded" (compared case-insensitively), if its
        // id, project or title is blank, or if its title contains a flagged term.
        if (!string.Equals(job.State, "succeeded", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(job.JobId)
            || string.IsNullOrWhiteSpace(job.ProjectId)
            || string.IsNullOrWhiteSpace(job.Title)
            || Unsafe(job.Title))
            return false;

        // Event status is compared case-sensitively here. Each tool appears once, sorted
        // ordinally, so a job with both tools yields "Validated with Build and Test."
        var validation = job.Events
            .Where(item => item.Status == "succeeded"
                           && (item.Tool is "Test" or "Build"))
            .Select(item => item.Tool)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToList();
        var summary = validation.Count == 0
            ? "Completed successfully."
            : $"Completed successfully. Validated with {string.Join(" and ", validation)}.";
        // The source field is itself a serialized string, so the outer serializer writes it as
        // escaped text rather than as a nested object.
        var details = JsonSerializer.Serialize(new
        {
            job_id = job.JobId,
            status = "succeeded",
            validated_tools = validation
        });
        payload = JsonSerializer.Serialize(new
        {
            project = job.ProjectId,
            kind = "job_summary",
            title = job.Title,
            summary,
            source = details
        });
        return true;
    }

    private static bool Unsafe(string value)
    {
        // Lowercasing first makes the ordinal substring checks case-insensitive, so "API_KEY" or
        // "Password" also match.
        var lower = value.ToLowerInvariant();
        return lower.Contains("password", StringComparison.Ordinal)
               || lower.Contains("private key", StringComparison.Ordinal)
               || lower.Contains("access_token", StringComparison.Ordinal)
               || lower.Contains("api_key", StringComparison.Ordinal)
               || lower.Contains("secret=", StringComparison.Ordinal);
    }
}

/// <summary>One job as the broker reports it.</summary>
internal sealed class JobRow
{
    public string JobId { get; init; } = "";
    public string ProjectId { get; init; } = "";
    public string Title { get; init; } = "";
    public string State { get; init; } = "";
    public IReadOnlyList<JobEventView> Events { get; init; } = Array.Empty<JobEventView>();
}
