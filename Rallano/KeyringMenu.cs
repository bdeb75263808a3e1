/*
 * Builds the Keyring menu and decides, from local facts only, whether it includes an AWS
 * Connections entry. DetectAws gathers those facts from a fixed CLI path, two optional JSON files
 * under LocalApplicationData and the PATH variable. AwsConnectionsEnabled judges them, and its
 * result feeds Items. VaultFolder maps an entry path to the folder name of its deepest matching
 * root. KeyringViewState tracks which inventory and connection kind a view shows.
 */
namespace Rallano;

using System.Text.Json;

internal readonly record struct KeyringMenuItem(string Id, string Label);

// An explicit AWS capability keeps ordinary hosts unchanged. These facts
// are local: file presence, saved-profile count and the PATH search list,
// not ARNs, account IDs, profile names or credentials.
internal readonly record struct AwsEnablement(
    bool StandardCliPresent,
    bool OverrideCliPresent,
    int SavedConnectionCount,
    string PathEnvironment);

internal readonly record struct KeyringRequest(string View, string ProjectFolder);

internal static class KeyringMenu
{
    public const string Title = "Manage Keyring";
    /// <summary>
    /// Checked by File.Exists both in the main probe and in the fallback that runs after any probe
    /// failure.
    /// </summary>
    public const string StandardAwsCli = @"C:\Program Files\Amazon\AWSCLIV2\aws.exe";

    /// <summary>
    /// The three base entries always appear in this order, and AWS, when enabled, is appended last.
    /// </summary>
    public static IReadOnlyList<KeyringMenuItem> Items(bool awsEnabled)
    {
        var items = new List<KeyringMenuItem>
        {
            new("keys", "Key Pairs"),
            new("database", "Database Connections"),
            new("ssh", "SSH Connections"),
        };
        if (awsEnabled) items.Add(new KeyringMenuItem("aws", "AWS Connections"));
        return items;
    }

    /// <summary>
    /// Any one of these cheap facts is enough, so the PATH scan runs only when all three fail.
    /// </summary>
    public static bool AwsConnectionsEnabled(AwsEnablement facts)
    {
        if (facts.StandardCliPresent || facts.OverrideCliPresent || facts.SavedConnectionCount > 0)
            return true;
        return ExecutableOnPath(facts.PathEnvironment, "aws.exe");
    }

    // Best-effort, local, non-secret probe for the application's Keyring
    // menu. Malformed or unreadable local integration files remain
    // unsupported instead of surfacing a user error on startup.
    public static bool DetectAws()
    {
        try
        {
            var folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RallanoGPT");
            // The override file, the connection store and PATH are each optional; a missing file
            // reads as null and counts as absent.
            return AwsConnectionsEnabled(new AwsEnablement(
                System.IO.File.Exists(StandardAwsCli),
                OverrideCliExists(System.IO.Path.Combine(folder, "aws_tooling.json")),
                CountSavedAwsConnections(ReadOptional(
                    System.IO.Path.Combine(folder, "aws_connections.json"))),
                Environment.GetEnvironmentVariable("PATH")));
        }
        catch (Exception)
        {
            // If gathering facts throws, only the standard CLI location is trusted, and a second
            // failure simply reports no AWS support.
            try { return System.IO.File.Exists(StandardAwsCli); }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Returns false for a null or blank PATH or file name instead of scanning.
    /// </summary>
    public static bool ExecutableOnPath(string? pathEnvironment, string fileName)
    {
        if (string.IsNullOrWhiteSpace(pathEnvironment)
            || string.IsNullOrWhiteSpace(fileName)) return false;
        foreach (var raw in pathEnvironment.Split(
            System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Entries are trimmed of spaces and surrounding quotes, e.g. ` "C:\Program Files\x" `
            // becomes C:\Program Files\x.
            var directory = raw.Trim().Trim('"');
            if (directory.Length == 0) continue;
            // A directory with invalid characters or no access is skipped, so one bad PATH entry
            // does not end the search.
            try
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(directory, fileName))) return true;
            }
            catch (Exception exception) when (
                exception is ArgumentException
                or System.IO.IOException
                or UnauthorizedAccessException) { continue; }
        }
        return false;
    }

    // Match the application's existing tolerant AWS store reader: a
    // malformed optional library is not an integration and is not surfaced.
    public static int CountSavedAwsConnections(string? json)
    {
        // Two shapes are counted: a bare array ([{},{}] → 2) and an object with a "connections"
        // array ({"connections":[{}]} → 1). Any other shape counts 0, and invalid JSON also gives
        // 0.
        if (string.IsNullOrWhiteSpace(json)) return 0;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Array)
                return document.RootElement.GetArrayLength();
            return document.RootElement.TryGetProperty("connections", out var connections)
                && connections.ValueKind == JsonValueKind.Array
                ? connections.GetArrayLength() : 0;
        }
        catch (JsonException) { return 0; }
    }

    // The enclosing current connection folder for an entry path. The
    // longest matching root wins, preserving nested local vaults and the
    // generic folder fallback. Without an entry path the first root is used.
    public static string? VaultFolder(string? entryPath, IReadOnlyList<string> roots)
    {
        // Example: entry C:/v/team/db.json with roots C:\v\ and C:\v\team matches both after
        // normalizing; the longer C:\v\team wins, giving "team".
        string? bestRoot = null;
        if (!string.IsNullOrWhiteSpace(entryPath))
        {
            var entry = Normalize(entryPath);
            foreach (var root in roots)
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                var candidate = Normalize(root);
                if (candidate.Length == 0) continue;
                // The backslash boundary stops a root C:\v from matching an entry under C:\vault,
                // and comparison ignores case.
                if (entry.Equals(candidate, StringComparison.OrdinalIgnoreCase)
                    || entry.StartsWith(candidate + @"\", StringComparison.OrdinalIgnoreCase))
                {
                    if (bestRoot is null || candidate.Length > bestRoot.Length) bestRoot = candidate;
                }
            }
        }
        else if (roots.Count > 0 && !string.IsNullOrWhiteSpace(roots[0]))
        {
            bestRoot = Normalize(roots[0]);
        }

        if (string.IsNullOrWhiteSpace(bestRoot)) return null;
        var folder = System.IO.Path.GetFileName(bestRoot);
        // A root whose last segment starts with a dot, such as .hidden, yields null just like no
        // match.
        return string.IsNullOrEmpty(folder) || folder.StartsWith('.') ? null : folder;
    }

    /// <summary>
    /// Forward slashes become backslashes and trailing backslashes are removed, so C:\v\ and C:/v
    /// compare equal to C:\v.
    /// </summary>
    private static string Normalize(string path) => path.Replace('/', '\\').TrimEnd('\\');

    /// <summary>
    /// Counts as an override only when "cliExecutable" is a non-blank string naming a file that
    /// exists now.
    /// </summary>
    private static bool OverrideCliExists(string toolingPath)
    {
        var json = ReadOptional(toolingPath);
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("cliExecutable", out var value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString())
                && System.IO.File.Exists(value.GetString());
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Only I/O and access errors are turned into null; any other exception reaches DetectAws's
    /// catch.
    /// </summary>
    private static string? ReadOptional(string path)
    {
        try { return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null; }
        catch (Exception exception) when (
            exception is System.IO.IOException or UnauthorizedAccessException) { return null; }
    }
}

/// <summary>
/// Starts on the key inventory with the database kind preselected for when connections are first
/// shown.
/// </summary>
internal sealed class KeyringViewState
{
    public string Inventory { get; private set; } = "keys";
    public string ConnectionKind { get; private set; } = "database";

    public void Show(string view)
    {
        switch (view)
        {
            case "database":
                Inventory = "connections";
                ConnectionKind = "database";
                break;
            case "ssh":
                Inventory = "connections";
                ConnectionKind = "ssh";
                break;
            case "aws":
                Inventory = "connections";
                ConnectionKind = "aws";
                break;
            // The generic connections view keeps whichever kind was selected last.
            case "connections":
                Inventory = "connections";
                break;
            // Any unrecognised view, "keys" included, falls back to keys and leaves ConnectionKind
            // unchanged.
            default:
                Inventory = "keys";
                break;
        }
    }

    public void SelectKind(string kind)
    {
        // An unknown kind is ignored entirely, so neither property changes.
        if (kind != "database" && kind != "ssh" && kind != "aws") return;
        Inventory = "connections";
        ConnectionKind = kind;
    }
}
