namespace Rallano.Tests;

/// <summary>
/// Points LocalApplicationData at a fresh temporary folder for one test and puts it back after, so
/// the machine's own settings are never read or written.
/// </summary>
public sealed class TempAppData : IDisposable
{
    readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TempAppData()
    {
        Root = Directory.CreateTempSubdirectory("rallano-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public string Root { get; }

    /// <summary>The app's settings folder, LocalApplicationData/RallanoGPT.</summary>
    public string Settings => Directory.CreateDirectory(Path.Combine(Root, "RallanoGPT")).FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>Tests that change LocalApplicationData run one at a time.</summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public sealed class AppDataCollection;
