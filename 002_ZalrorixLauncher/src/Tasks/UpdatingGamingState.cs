/*
 * Downloads the game package from the cached URL with a ZalrorixDownloader, passing the cached
 * package size and reporting progress to the web UI. The downloader sits in
 * AppRuntime.GameDownloader while it runs, so OnStop and the pause state can stop it, and is
 * withdrawn afterwards. A run that ends unpaused and without error reports completion and moves to
 * GameDownloaded. Any other ending shows an error unless it was a cancellation, reports the
 * partial file size and moves to GameDownloadPaused.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Components.Models;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tasks;

[LauncherState(TaskState.UpdatingGame)]
public class UpdatingGamingState(TaskState state) : BaseState<UpdatingGamingState>(state)
{
    /// <summary>
    /// At launcher start a download is not resumed; the state shows as paused.
    /// </summary>
    public override async Task OnInitAtStart()
    {
        await SwitchTo(TaskState.GameDownloadPaused);
    }

    public override async Task OnStart(object? argument)
    {
        await Download(AppRuntime.Preference.StatusCache.LatestGameDownloadUrl);
    }

    /// <summary>
    /// Stops the running download, so a restart or a switch from outside ends it before the next
    /// state starts.
    /// </summary>
    public override async Task OnStop()
    {
        if (AppRuntime.GameDownloader is { } downloader)
        {
            await downloader.Stop();
        }
    }

    private async Task Download(string? url)
    {
        var installedInfo = AppRuntime.Preference.InstalledAppInfo;

        var downloader = new ZalrorixDownloader
        {
            TimeOut = 5000,
        };

        AppRuntime.GameDownloader = downloader;

        // The last argument hands the cached package size to the downloader; the callback reports
        // each progress step.
        downloader.Build(PathUtilities.DownloadPath, url!, async (downloaded, args) =>
        {
            // Progress that arrives after the machine left UpdatingGame is dropped.
            if (AppRuntime.TaskMachine.CurrentState != TaskState.UpdatingGame)
            {
                return;
            }

            var e = new GameStatusEventArg()
            {
                Status = "downloading",
                CurrentSize = args.ReceivedLength,
                Speed = (int)args.BytesPerSecond,
                TotalSize = args.TotalLength,
                GameVersion = installedInfo.AppClientVersion,
                GameEnv = installedInfo.AppEnv,
                GameBuildId = installedInfo.BuildId
            };
            // Keeps the cache in step with the size the download reports; a first step with
            // TotalLength 2000000 replaces a cached 0.
            if (AppRuntime.Preference.StatusCache.LatestPackageSize != args.TotalLength)
            {
                AppRuntime.Preference.StatusCache.LatestPackageSize = args.TotalLength;
            }
            await JsUtilities.ReportGame(e);
        }, AppRuntime.Preference.StatusCache.LatestPackageSize);

        Exception? downloadException = null;
        try
        {
            // The error callback only records the exception; the outcome is decided after Start
            // returns.
            await downloader.Start((err) =>
            {
                downloadException = err;
            });
        }
        finally
        {
            // Withdraws the downloader only if no other downloader has replaced it meanwhile.
            if (ReferenceEquals(AppRuntime.GameDownloader, downloader))
            {
                AppRuntime.GameDownloader = null;
            }
        }

        if (AppRuntime.TaskMachine.CurrentState != TaskState.UpdatingGame)
        {
            return;
        }
        // The size is only written back once it is known, so a 0 never overwrites a cached value.
        if (downloader.TotalSize > 0)
        {
            AppRuntime.Preference.StatusCache.LatestPackageSize = downloader.TotalSize;
        }

        if (!downloader.IsPaused && downloadException is null)
        {
            await JsUtilities.ReportGame(new GameStatusEventArg()
            {
                Status = "download_complete",
                CurrentSize = AppRuntime.Preference.StatusCache.LatestPackageSize,
                Speed = 0,
                TotalSize = AppRuntime.Preference.StatusCache.LatestPackageSize,
                GameVersion = installedInfo.AppClientVersion,
                GameEnv = installedInfo.AppEnv,
                GameBuildId = installedInfo.BuildId
            });
            await SwitchTo(TaskState.GameDownloaded);
        }
        else
        {
            // A cancellation shows no message; other errors pick between the disk-space and
            // network messages.
            if (downloadException is not OperationCanceledException)
            {
                await JsUtilities.ReportError(InsufficientDiskSpaceException.IsDiskSpaceError(downloadException!)
                    ? "磁盘空间不足"
                    : "游戏下载异常，请检查网络后重试");
            }
            if (AppRuntime.TaskMachine.CurrentState != TaskState.UpdatingGame)
            {
                return;
            }

            // Partial progress is read from the file on disk, 0 when no file exists yet.
            long currentSize = 0;
            if (File.Exists(PathUtilities.DownloadPath))
                currentSize = new FileInfo(PathUtilities.DownloadPath).Length;

            await JsUtilities.ReportGame(new GameStatusEventArg
            {
                Status = "pause",
                CurrentSize = currentSize,
                Speed = 0,
                TotalSize = AppRuntime.Preference.StatusCache.LatestPackageSize,
                GameVersion = installedInfo.AppClientVersion,
                GameEnv = installedInfo.AppEnv,
                GameBuildId = installedInfo.BuildId
            });
            // Rechecked because the awaited reports above give another switch a chance to happen
            // first.
            if (AppRuntime.TaskMachine.CurrentState == TaskState.UpdatingGame)
            {
                await SwitchTo(TaskState.GameDownloadPaused);
            }
        }
    }
}
