using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tasks;

/// <summary>
/// Background state that downloads a pre-download resource list beside the foreground task.
/// </summary>
[LauncherState(TaskState.PreDownloadResourceStart, true)]
public class PreDownloadResourceStartState(TaskState state) : BaseState<PreDownloadResourceStartState>(state)
{
    private ZalrorixResourcePreDownloader? downloader;

    /// <summary>
    /// Background states are never recovered at start.
    /// </summary>
    public override Task OnInitAtStart()
    {
        return Task.CompletedTask;
    }

    public override async Task OnStart(object? argument)
    {
        ZalrorixResourcePreDownloader current;
        if (argument is PreDownloadResourceStartContext context)
        {
            // A staged downloader was prepared by the command and is saved only now.
            current = context.Downloader;
            current.Commit();
            downloader = current;
            AppRuntime.PreDownloadResourceDownloader = current;
            context.MarkStarted();
        }
        else if (argument is ZalrorixResourceList list)
        {
            current = new ZalrorixResourcePreDownloader();
            downloader = current;
            await current.Initialize(list);
            AppRuntime.PreDownloadResourceDownloader = current;
        }
        else
        {
            throw new ArgumentException("Pre-download needs a resource list or a start context.", nameof(argument));
        }

        Exception? downloadException = null;
        await current.Download(e => downloadException = e, async _ =>
        {
            // Progress can still arrive after the state was left.
            if (IsActive(current))
            {
                await JsUtilities.ReportPreDownloadResource(current.CreateStatus("downloading"));
            }
        });

        // A pause belongs to whoever paused it, and a newer run owns the reports.
        if (current.DownloadPaused || !IsActive(current))
        {
            return;
        }

        if (downloadException is not null || current.DownloadError)
        {
            await JsUtilities.ReportError(InsufficientDiskSpaceException.IsDiskSpaceError(downloadException)
                ? "磁盘空间不足"
                : "预下载资源异常，请检查网络或磁盘后重试");
            if (IsActive(current))
            {
                await SwitchTo(TaskState.PreDownloadResourcePaused);
            }
            return;
        }

        await JsUtilities.ReportPreDownloadResource(current.CreateStatus("ready"));
        if (IsActive(current))
        {
            await AppRuntime.TaskMachine.StopBackgroundState();
        }
    }

    public override async Task OnStop()
    {
        if (downloader is not null)
        {
            await downloader.Pause();
        }
    }

    private static bool IsActive(ZalrorixResourcePreDownloader current)
    {
        return AppRuntime.TaskMachine.IsStateActive(TaskState.PreDownloadResourceStart)
            && ReferenceEquals(AppRuntime.PreDownloadResourceDownloader, current);
    }
}
