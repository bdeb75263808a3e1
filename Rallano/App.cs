/*
 * Runs a WinUI app that is built without XAML markup. Main sets up COM interop and starts the XAML
 * runtime, whose callback gives the UI thread a dispatcher-based synchronization context and then
 * creates App. OnLaunched merges the standard control resources, starts the background services
 * and shows the main window. The IXamlMetadataProvider members hand every type lookup to the
 * standard controls provider.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Rallano;

/// <summary>
/// The WinUI application, built in code: starts the local memory index and the background memory
/// sync, then opens the main window.
/// </summary>
internal sealed partial class App : Application, IXamlMetadataProvider
{
    static readonly object LogGate = new();
    readonly XamlControlsXamlMetaDataProvider _controls = new();
    Window? _window;

    static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RallanoGPT", "rallano.log");

    [STAThread]
    static void Main()
    {
        // COM wrappers must be registered before any WinRT object is created.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Start(_ =>
        {
            // With this context installed first, awaits in UI code resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new Microsoft.UI.Xaml.Controls.XamlControlsResources());
        // The task is not awaited, so the window opens without waiting for startup to finish.
        _ = StrataStartup.EnsureStartedAsync(Log);
        MemoryAutoSync.Start(Log);
        _window = new MainWindow();
        _window.Activate();
    }

    /// <summary>Appends one timestamped line to the app's log; a failure is swallowed.</summary>
    internal static void Log(string message)
    {
        try
        {
            // Serializes appends from concurrent callers so that their lines never interleave.
            lock (LogGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTimeOffset.Now:o} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    public IXamlType GetXamlType(Type type) => _controls.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _controls.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _controls.GetXmlnsDefinitions();
}
