/*
 * Keeps only one copy of the app running: startup claims a named system mutex, and a second launch
 * shows a warning and shuts down before normal startup runs.
 */
using System.Threading;
using System.Windows;

namespace F_WRITER_App;

/// <summary>
/// App.xaml の相互作用ロジック
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Static so the mutex stays referenced, and owned, for the whole process lifetime.
    /// </summary>
    private static Mutex? _mutex;

    internal string StartupPage { get; set; }
    internal System.Windows.FlowDirection InitialFlowDirection { get; set; }
    internal MaterialDesignThemes.Wpf.BaseTheme InitialTheme { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        bool isNewInstance;

        // The name comes from AppSetting, whose JSON loading never overrides it, so every copy
        // contends for the same mutex.
        _mutex = new Mutex(true, AppSetting.Instance.F_WRITER_SOFTWARE_NAME, out isNewInstance);
        if (!isNewInstance)
        {
            MessageBox.Show("E1001: F-WRITER App is already running.\nClick OK to exit.", "Duplicate Launch", MessageBoxButton.OK, MessageBoxImage.Warning);
            this.Shutdown();
            return;
        }

        ShowMeTheXAML.XamlDisplay.Init();

        base.OnStartup(e);
    }
}
