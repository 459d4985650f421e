/*
 * Allows one launcher per machine through a named global mutex. A second instance shows a notice
 * and shuts down before any window exists. The first instance opens the main window and keeps the
 * mutex until exit.
 */
using System.Threading;
using System.Windows;

namespace ZenroBex;

public partial class App : Application
{
    private Mutex? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        _singleInstance = new Mutex(true, LauncherConfig.SingleInstanceMutexName, out bool createdNew);
        if (!createdNew)
        {
            MessageBox.Show(
                "Launcher Exilery jest juz uruchomiony.",
                "ZenroBex",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        base.OnStartup(e);

        var main = new MainWindow();
        MainWindow = main;
        main.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // An instance that did not create the mutex never owned it, so ReleaseMutex throws
            // here and the catch absorbs it.
            _singleInstance?.ReleaseMutex();
            _singleInstance?.Dispose();
        }
        catch
        {
            // mutex mogl zostac juz zwolniony - ignorujemy
        }
        base.OnExit(e);
    }
}
