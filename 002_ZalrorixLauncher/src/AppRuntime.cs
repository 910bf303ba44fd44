using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher;

/// <summary>
/// The launcher's shared services and running jobs. Members that components and states call keep
/// WPF types out of their bodies, so those parts also run without a window.
/// </summary>
public static class AppRuntime
{
    private static int postLoadCount;

    public static LocalPreference Preference { get; set; } = null!;

    public static LocalCache Cache { get; set; } = null!;

    public static LauncherTaskMachine TaskMachine { get; set; } = null!;

    /// <summary>
    /// Null until Program starts it.
    /// </summary>
    public static LoggerManager? LoggerManager { get; set; }

    public static MainWindow MainWindow { get; set; } = null!;

    public static ZalrorixDownloader? GameDownloader { get; set; }

    public static ZalrorixResourceDownloader? ResourceDownloader { get; set; }

    public static ZalrorixResourcePreDownloader? PreDownloadResourceDownloader { get; set; }

    public static bool DebugLogging { get; private set; }

    /// <summary>
    /// The UI thread's context; null while there is no UI.
    /// </summary>
    public static SynchronizationContext? UiContext { get; set; }

    public static void EnableDebugMode()
    {
        DebugLogging = true;
    }

    public static ILogger CreateLogger<T>()
    {
        return LoggerManager?.CreateLogger<T>() ?? new NullLogger();
    }

    /// <summary>
    /// Runs the action on the UI thread, or inline when there is no UI.
    /// </summary>
    public static void DispatcherInvoke(Action action)
    {
        if (UiContext is null)
        {
            action();
            return;
        }

        UiContext.Send(_ => action(), null);
    }

    /// <summary>
    /// Runs each time the page has loaded: the first time the saved task state is recovered, then
    /// the current game and pre-download statuses are reported.
    /// </summary>
    public static async Task PostLoad()
    {
        if (Interlocked.Increment(ref postLoadCount) == 1)
        {
            await TaskMachine.RecoverState();
        }

        // The updating and repairing states report their own progress.
        if (TaskMachine.CurrentState is not (TaskState.UpdatingGame or TaskState.RepairingGame))
        {
            await GameStatusReporter.ReportCurrentAsync();
        }

        await PreDownloadResourceStatusReporter.ReportCurrent();
    }
}
