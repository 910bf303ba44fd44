/*
 * Runs the launcher as a single instance: a second process asks the first to show its window and
 * exits, while the first fills the shared AppRuntime services in order (logger, cache,
 * preferences, task machine), then the WPF application and main window. Later instances' messages
 * are marshalled onto the UI dispatcher to bring the window back from the tray. The logger stops
 * after the message loop ends, even when Run throws.
 */
using System.Windows;
using System.Windows.Threading;
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher;

public static class Program
{
    private const string SINGLE_INSTANCE_ID = "Zalrorix.Launcher.SingleInstance";

    private const string SHOW_MESSAGE = "show";

    [STAThread]
    public static void Main()
    {
        // The using declaration holds the instance for all of Main, including the whole
        // application.Run loop.
        using var singleInstance = new LauncherSingleInstance(SINGLE_INSTANCE_ID);
        if (!singleInstance.IsFirstInstance)
        {
            // The running launcher shows its window again; this one exits.
            try
            {
                singleInstance.SendMessageAsync(SHOW_MESSAGE).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }

            return;
        }

        var loggerManager = new LoggerManager();
        loggerManager.Start();
        AppRuntime.LoggerManager = loggerManager;
        AppRuntime.Cache = new LocalCache();
        // LoadLauncherSettings saves through AppRuntime.Preference, so it is set first.
        AppRuntime.Preference = new LocalPreference();
        AppRuntime.Preference.LoadLauncherSettings();
        AppRuntime.TaskMachine = new LauncherTaskMachine();
        AppRuntime.TaskMachine.Register();

        // The front-layer window closes with the main one.
        var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        AppRuntime.UiContext = new DispatcherSynchronizationContext(application.Dispatcher);
        AppRuntime.MainWindow = new MainWindow();
        // Listening starts only after MainWindow is assigned, so a message from another instance
        // finds a window to recover.
        singleInstance.StartListening(_ => AppRuntime.DispatcherInvoke(AppRuntime.MainWindow.RecoverFromTray));
        try
        {
            application.Run(AppRuntime.MainWindow);
        }
        finally
        {
            loggerManager.Stop();
        }
    }
}
