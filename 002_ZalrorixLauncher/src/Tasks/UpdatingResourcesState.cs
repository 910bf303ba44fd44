/*
 * Runs a resource update as a launcher task state: download, unzip, write the new version, then
 * clean up, reporting progress and results to the UI through JsUtilities. After each stage it
 * checks that UpdatingResource is still the machine's current state and returns quietly if not, so
 * a pause or other switch ends the run without further reports. Download or unzip failures lead to
 * ResourceDownloadPaused, while an unexpected exception reports a waiting status and leads to
 * Default.
 */
using System.Text.Json;
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Components.Models;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tasks;

[LauncherState(TaskState.UpdatingResource)]
public class UpdatingResourcesState(TaskState state) : BaseState<UpdatingResourcesState>(state)
{
    /// <summary>
    /// On launcher recovery the update is not resumed automatically; the state moves straight to
    /// paused.
    /// </summary>
    public override async Task OnInitAtStart()
    {
        await SwitchTo(TaskState.ResourceDownloadPaused);
    }

    public override async Task OnStart(object argument)
    {
        try
        {
            var downloader = new ZalrorixResourceDownloader();
            // Published on AppRuntime so other code can reach the running downloader; it is
            // cleared below only if no newer run has replaced it.
            AppRuntime.ResourceDownloader = downloader;
            // recovery cache
            if (argument is ZalrorixResourceList list)
            {
                // Caching the list lets the error path below report the saved download sizes; a
                // non-list argument leaves the existing cache in place.
                AppRuntime.Preference.StatusCache.LatestResourceList = new ZalrorixResourceCache(list);
            }

            // Progress is forwarded only while this state is current, and bytes per second is
            // truncated to int for the report.
            downloader.Load(async args =>
                {
                    // ignore exception / pause caused cancellation
                    if (AppRuntime.TaskMachine.CurrentState != TaskState.UpdatingResource)
                    {
                        return;
                    }
                    await JsUtilities.ReportResource(new ResourceStatusEventArg
                    {
                        Status = "downloading",
                        CurrentSize = args.ReceivedLength,
                        Speed = (int)args.BytesPerSecond,
                        TotalSize = args.TotalLength
                    });
                },
                _ => { });

            Exception? downloadException = null;
            // Errors arrive through the callback rather than as exceptions, so both the captured
            // exception and the DownloadError flag are checked.
            await downloader.Download(e => downloadException = e);
            if (AppRuntime.TaskMachine.CurrentState != TaskState.UpdatingResource)
            {
                return;
            }
            if (downloadException is not null || downloader.DownloadError)
            {
                // Cancellation is not reported. Any other failure, including DownloadError with no
                // captured exception, shows one of two messages depending on whether
                // IsDiskSpaceError classifies the exception as a disk-space problem.
                if (downloadException is not OperationCanceledException)
                {
                    await JsUtilities.ReportError(
                        InsufficientDiskSpaceException.IsDiskSpaceError(downloadException) ? "磁盘空间不足" : "资源下载异常，请检查网络后重试");
                }
                if (AppRuntime.TaskMachine.CurrentState == TaskState.UpdatingResource)
                {
                    await SwitchTo(TaskState.ResourceDownloadPaused);
                }
                return;
            }
            // A paused download returns without switching state.
            if (downloader.DownloadPaused)
            {
                return;
            }

            Exception? unzipException = null;
            // Unzip errors are handled the same way as download errors.
            await downloader.Unzip(e => unzipException = e);
            if (AppRuntime.TaskMachine.CurrentState != TaskState.UpdatingResource)
            {
                return;
            }
            if (unzipException is not null || downloader.DownloadError)
            {
                if (unzipException is not OperationCanceledException)
                {
                    await JsUtilities.ReportError(InsufficientDiskSpaceException.IsDiskSpaceError(unzipException)
                        ? "磁盘空间不足"
                        : "资源解压异常，请检查后重试");
                }

                if (AppRuntime.TaskMachine.CurrentState == TaskState.UpdatingResource)
                {
                    await SwitchTo(TaskState.ResourceDownloadPaused);
                }
                return;
            }

            // The version is written and the recovery cache cleared only after a successful unzip,
            // so an interrupted update keeps its cached list.
            var version = downloader.WriteVersion();
            downloader.Clean();
            AppRuntime.Preference.StatusCache.LatestResourceList = null;
            if (ReferenceEquals(AppRuntime.ResourceDownloader, downloader))
            {
                AppRuntime.ResourceDownloader = null;
            }
            await JsUtilities.ReportResource(new ResourceStatusEventArg
            {
                Status = "ready",
                CurrentSize = 100,
                TotalSize = 100,
                CurrentDll = version.DllVersion,
                CurrentClientStatic = version.ClientStaticVersion,
                CurrentAssets = version.AssetsVersion,
                CurrentRawFile = version.RawFileVersion
            });
            if (AppRuntime.TaskMachine.CurrentState == TaskState.UpdatingResource)
            {
                // if in background, finishing directly and wait user to check status
                await SwitchTo(TaskState.Default);
            }

        }
        catch (Exception e)
        {
            // Exceptions raised after the state was left are dropped without a report.
            if (AppRuntime.TaskMachine.CurrentState != TaskState.UpdatingResource)
            {
                return;
            }
            Logger.LogError("Error when updating resource: " + e.Message);
            var oldVersion = AppRuntime.Preference.InstalledResourceVersion;
            // With a cached list the report keeps its downloaded and total sizes, and without one
            // it shows 0 of 100. Either way, the installed version is reported as current.
            if (AppRuntime.Preference.StatusCache.LatestResourceList is { } cache)
            {
                await JsUtilities.ReportResource(new ResourceStatusEventArg
                {
                    Status = "wait_download",
                    CurrentSize = cache.DownloadedSize,
                    TotalSize = cache.TotalSize,
                    CurrentDll = oldVersion.DllVersion,
                    CurrentClientStatic = oldVersion.ClientStaticVersion,
                    CurrentAssets = oldVersion.AssetsVersion,
                    CurrentRawFile = oldVersion.RawFileVersion
                });
            }
            else
            {
                await JsUtilities.ReportResource(new ResourceStatusEventArg
                {
                    Status = "wait_download",
                    CurrentSize = 0,
                    TotalSize = 100,
                    CurrentDll = oldVersion.DllVersion,
                    CurrentClientStatic = oldVersion.ClientStaticVersion,
                    CurrentAssets = oldVersion.AssetsVersion,
                    CurrentRawFile = oldVersion.RawFileVersion
                });
            }
            await SwitchTo(TaskState.Default);
        }
    }
}
