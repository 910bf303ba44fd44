/*
 * Uninstalls the game: it stops the game and resource downloaders, pauses and deletes pre-download
 * data, deletes the game directory, clears cached download state, returns to Default and reports
 * the outcome to the web UI. OnStart runs this as a cancellable task that OnStop cancels and
 * awaits, and OnInitAtStart repeats the same cleanup without a token when the launcher starts in
 * this state. Each step runs even if an earlier one failed; only the first error is kept, and
 * caches are cleared only when every step succeeded. Outcome reports are each wrapped, so a UI
 * error is only logged.
 */
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Zalrorix.Launcher.Tasks;

[LauncherState(TaskState.UninstallingGame)]
public class UninstallGameState(TaskState state) : BaseState<UninstallGameState>(state)
{
    /// <summary>
    /// Token source for the current run, replaced on every OnStart and cancelled by OnStop.
    /// </summary>
    CancellationTokenSource? source;
    /// <summary>
    /// The run in progress for OnStop to await; reset to a completed task when that run ends.
    /// </summary>
    private Task uninstallTask = Task.CompletedTask;

    /// <summary>
    /// Game status with an empty version string, used for "uninstalling" and "empty".
    /// </summary>
    private async Task Report(string status)
    {
        await JsUtilities.ReportGame(new GameStatusEventArg
        {
            Status = status,
            GameVersion = string.Empty
        });
    }

    /// <summary>
    /// Cleanup at launcher start: every failure is logged as a warning and kept, so the final
    /// report shows whether anything is still left.
    /// </summary>
    public override async Task OnInitAtStart()
    {
        Exception? cleanupError = null;
        try
        {
            await StopActiveDownloadersAsync();
        }
        catch (Exception ex)
        {
            cleanupError = ex;
            Logger.LogWarning("Cannot stop tasks while recovering unfinished uninstall: " + ex.Message);
        }

        try
        {
            // Even with throwOnError false, ClearPreDownloadAsync throws at its end when the
            // pre-download was not fully cleared, so that case also lands in this catch.
            await ClearPreDownloadAsync(throwOnError: false);
        }
        catch (Exception ex)
        {
            cleanupError ??= ex;
            Logger.LogWarning("Cannot recover unfinished uninstall cleanup: " + ex.Message);
        }

        try
        {
            // No token is passed, so this deletion runs through all its retries.
            await DeleteDirectoryAsync(AppRuntime.Preference.LauncherSettings.GamePath);
        }
        catch (Exception ex)
        {
            cleanupError ??= ex;
            Logger.LogWarning("Cannot finish deleting game directory during recovery: " + ex.Message);
        }

        // Cached download state is kept after any failure, leaving it for a later attempt.
        if (cleanupError is null)
        {
            ClearGameCaches();
        }

        await SwitchTo(TaskState.Default);
        if (cleanupError is null)
        {
            await ReportCleanupSucceededAsync();
        }
        else
        {
            await ReportCleanupFailedAsync();
        }
    }

    public override Task OnStart(object? argument)
    {
        source = new CancellationTokenSource();
        var currentUninstallTask = RunUninstallAsync(source.Token);
        uninstallTask = currentUninstallTask;
        return AwaitUninstallAsync(currentUninstallTask);
    }

    private async Task AwaitUninstallAsync(Task task)
    {
        try
        {
            await task;
        }
        finally
        {
            // Clears the field only if no later OnStart has replaced it with a newer run.
            if (ReferenceEquals(uninstallTask, task))
            {
                uninstallTask = Task.CompletedTask;
            }
        }
    }

    private async Task RunUninstallAsync(CancellationToken cancellationToken)
    {
        if (AppRuntime.TaskMachine.CurrentState != TaskState.UninstallingGame)
        {
            return;
        }
        try
        {
            // A failed status report is only logged, so the uninstall still goes ahead.
            await Report("uninstalling");
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Cannot report uninstalling status: " + ex.Message);
        }

        // Yield hands control back to OnStart, so uninstallTask is stored before cleanup starts;
        // the checks after it catch an OnStop or a state switch made in the meantime.
        await Task.Yield();
        cancellationToken.ThrowIfCancellationRequested();
        if (AppRuntime.TaskMachine.CurrentState != TaskState.UninstallingGame)
        {
            return;
        }

        Exception? cleanupError = null;
        try
        {
            await StopActiveDownloadersAsync();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            cleanupError = ex;
            Logger.LogError("Uninstall game failed: " + ex.Message);
        }

        try
        {
            // With throwOnError true, a failed pause throws before the pre-download folder is
            // touched; the error is kept and the game directory is still deleted.
            await ClearPreDownloadAsync(throwOnError: true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            cleanupError ??= ex;
            Logger.LogError("Cannot clear pre-download files while uninstalling: " + ex.Message);
        }

        try
        {
            // The token lets OnStop end the retry loop between attempts.
            await DeleteDirectoryAsync(AppRuntime.Preference.LauncherSettings.GamePath, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            cleanupError ??= ex;
            Logger.LogError("Cannot delete game directory: " + ex.Message);
        }

        if (cleanupError is null)
        {
            ClearGameCaches();
        }
        try
        {
            // A failed switch is also counted, so the outcome is reported as a failure.
            await SwitchTo(TaskState.Default);
        }
        catch (Exception ex)
        {
            cleanupError ??= ex;
            Logger.LogError("Cannot restore launcher state after uninstall: " + ex.Message);
        }

        if (cleanupError is null)
        {
            await ReportCleanupSucceededAsync();
        }
        else
        {
            await ReportCleanupFailedAsync();
        }
    }

    /// <summary>
    /// Cancels the run and waits for it; cancellation is absorbed and other errors are only logged,
    /// so stopping does not throw.
    /// </summary>
    public override async Task OnStop()
    {
        if (source is not null)
        {
            await source.CancelAsync();
        }

        try
        {
            await uninstallTask;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Logger.LogWarning("卸载任务停止时发生异常: " + ex.Message);
        }
    }

    /// <summary>
    /// Both downloaders are tried even if the first one fails; each is removed from AppRuntime only
    /// after it stopped, and the errors from both are thrown together as one AggregateException.
    /// </summary>
    private async Task StopActiveDownloadersAsync()
    {
        var errors = new List<Exception>();

        // Keep the downloader object until teardown succeeds.
        var gameDownloader = AppRuntime.GameDownloader;
        if (gameDownloader is not null)
        {
            try
            {
                await gameDownloader.Stop();
                // The reference check keeps a downloader set by another state during Stop from
                // being cleared here.
                if (ReferenceEquals(AppRuntime.GameDownloader, gameDownloader))
                {
                    AppRuntime.GameDownloader = null;
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                Logger.LogWarning("Cannot stop game downloader before uninstalling: " + ex.Message);
            }
        }

        var resourceDownloader = AppRuntime.ResourceDownloader;
        if (resourceDownloader is not null)
        {
            try
            {
                // The resource downloader is paused rather than stopped, then dropped.
                await resourceDownloader.Pause();
                if (ReferenceEquals(AppRuntime.ResourceDownloader, resourceDownloader))
                {
                    AppRuntime.ResourceDownloader = null;
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                Logger.LogWarning("Cannot stop resource downloader before uninstalling: " + ex.Message);
            }
        }

        if (errors.Count > 0)
        {
            throw new AggregateException("One or more downloaders could not be stopped.", errors);
        }
    }

    /// <summary>
    /// Resets the cached resource lists, pre-download version, downloading version, download URL
    /// and package size to empty values.
    /// </summary>
    private static void ClearGameCaches()
    {
        AppRuntime.Preference.StatusCache.LatestResourceList = null;
        AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList = null;
        AppRuntime.Preference.StatusCache.InstalledPreDownloadResourceVersion = null;
        AppRuntime.Preference.StatusCache.DownloadingGameVersion = string.Empty;
        AppRuntime.Preference.StatusCache.LatestGameDownloadUrl = string.Empty;
        AppRuntime.Preference.StatusCache.LatestPackageSize = 0;
    }

    /// <summary>
    /// The three reports run independently, so one failing does not block the next.
    /// </summary>
    private async Task ReportCleanupSucceededAsync()
    {
        try
        {
            await JsUtilities.ReportPreDownloadResource(new PreDownloadResourceStatusEventArg
            {
                Status = "empty",
                AssetsVersion = 0,
                ClientStaticVersion = 0,
                DllVersion = 0,
                RawFileVersion = 0,
                Speed = 0,
                CurrentSize = 0,
                TotalSize = 0
            });
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Cannot report cleared pre-download status: " + ex.Message);
        }

        try
        {
            await JsUtilities.Eval("uninstall_game_completed", new GameStatusEventArg());
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Cannot report uninstall completion: " + ex.Message);
        }

        try
        {
            await Report("empty");
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Cannot report empty game status after uninstall: " + ex.Message);
        }
    }

    /// <summary>
    /// After the error message, GameStatusReporter reports the game status as it now stands, since
    /// a partial uninstall may have left files behind.
    /// </summary>
    private async Task ReportCleanupFailedAsync()
    {
        try
        {
            await JsUtilities.ReportError("卸载游戏失败，请关闭占用程序后重试");
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Cannot report uninstall failure: " + ex.Message);
        }

        try
        {
            await GameStatusReporter.ReportCurrentAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Cannot restore game status after uninstall failure: " + ex.Message);
        }
    }
    
    /// <summary>
    /// With throwOnError false, a pre-download that would not pause, or a folder that would not
    /// delete, does not stop the directory removal, but its cached state is kept and the failure is
    /// thrown at the end.
    /// </summary>
    private async Task ClearPreDownloadAsync(bool throwOnError)
    {
        var predownloader = AppRuntime.PreDownloadResourceDownloader;
        Exception? stopError = null;
        if (predownloader is not null)
        {
            try
            {
                await predownloader.Pause();
            }
            catch (Exception ex)
            {
                stopError = ex;
                Logger.LogWarning("Cannot stop pre-download before uninstalling game: " + ex.Message);
            }
        }

        // With throwOnError true, a failed pause stops here before anything is deleted.
        if (throwOnError && stopError is not null)
        {
            throw new InvalidOperationException("Pre-download did not stop cleanly.", stopError);
        }

        // The machine's background state is stopped in both modes before the folder is removed.
        await AppRuntime.TaskMachine.StopBackgroundState();
        var preDownloadDir = new DirectoryInfo(ResourceZipUtilities.PreDownloadRootDir);
        if (preDownloadDir.Exists)
        {
            try
            {
                await DeleteDirectoryAsync(preDownloadDir.FullName);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Cannot delete pre-download directory: " + preDownloadDir.FullName + ". " + ex.Message);
                // With throwOnError true the delete error is rethrown as is; otherwise it is kept
                // and turned into the final exception below.
                if (throwOnError)
                {
                    throw;
                }
                stopError ??= ex;
            }
        }

        // Pre-download caches are cleared only after a clean pause and removal, leaving the data for
        // a later attempt otherwise.
        if (stopError is null)
        {
            AppRuntime.PreDownloadResourceDownloader = null;
            AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList = null;
            AppRuntime.Preference.StatusCache.InstalledPreDownloadResourceVersion = null;
        }
        else
        {
            throw new InvalidOperationException("Pre-download was not cleared.", stopError);
        }
    }
    
    
    
    /// <summary>
    /// Makes up to five attempts with 200 ms between them; if all five fail, an IOException
    /// wrapping the last error is thrown after about one second of waiting. A blank or missing path
    /// returns at once.
    /// </summary>
    private static async Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return;
        }

        Exception? lastError = null;
        // Retry a few times before reporting failure.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The token only keeps the task from starting; a delete already running is not
                // interrupted.
                await Task.Run(() => Directory.Delete(path, true), cancellationToken);
                // An attempt counts as done only when the directory is gone, not merely when no
                // exception was thrown.
                if (!Directory.Exists(path))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
            }

            // The delay also follows the last failed attempt, and a cancel during it throws
            // OperationCanceledException.
            await Task.Delay(200, cancellationToken);
        }

        throw new IOException("Cannot delete directory: " + path, lastError);
    }
}
