/*
 * Handles a paused game download: on entry it stops any running game downloader, waits 100 ms and
 * reports "pause" with the size of the partial download file against the cached package size. At
 * launcher start it only sends that report.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tasks;

[LauncherState(TaskState.GameDownloadPaused)]
public class UpdatingPauseState(TaskState state) : BaseState(state)
{
    public override async Task OnInitAtStart()
    {
        await Report();
    }

    private async Task Report()
    {
        // Stays 0 when the download file does not exist yet.
        long currentSize = 0;
        if (File.Exists(PathUtilities.DownloadPath))
            currentSize = new FileInfo(PathUtilities.DownloadPath).Length;

        await JsUtilities.ReportGame(new GameStatusEventArg()
        {
            Status = "pause",
            CurrentSize = currentSize,
            Speed = 0,
            TotalSize = AppRuntime.Preference.StatusCache.LatestPackageSize,
            GameVersion = ""
        });
    }

    public override async Task OnStart(object? argument)
    {
        if (AppRuntime.GameDownloader is not null)
        {
            // Stop is awaited before the file size is read, so the report reflects what the
            // downloader has written.
            await AppRuntime.GameDownloader.Stop();
        }
        await Task.Delay(100);
        await Report();
    }

    public override Task OnStop()
    {
        return Task.CompletedTask;
    }
}
