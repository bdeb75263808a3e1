namespace Rallano;
partial class MainWindow : Microsoft.UI.Xaml.Window {}
