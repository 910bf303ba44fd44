using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tasks;

/// <summary>
/// Background state of a paused pre-download: pauses the downloader on entry and reports its status.
/// </summary>
[LauncherState(TaskState.PreDownloadResourcePaused, true)]
public class PreDownloadResourcePausedState(TaskState state) : BaseState<PreDownloadResourcePausedState>(state)
{
    /// <summary>
    /// Background states are never recovered at start.
    /// </summary>
    public override Task OnInitAtStart()
    {
        return Task.CompletedTask;
    }

    public override async Task OnStart(object? argument)
    {
        if (AppRuntime.PreDownloadResourceDownloader is { } downloader)
        {
            await downloader.Pause();
        }

        await PreDownloadResourceStatusReporter.ReportCurrent();
    }
}
