/*
 * Handles a paused resource download: on entry it pauses the shared resource downloader, waits
 * briefly and reports the cached downloaded and total sizes to the web UI with status "pause". At
 * launcher start it stays paused only when a resource list is cached and otherwise returns to
 * Default.
 */
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;
using System.Threading.Tasks;

namespace Zalrorix.Launcher.Tasks;

[LauncherState(TaskState.ResourceDownloadPaused)]
public class ResourcePauseState(TaskState state) : BaseState<ResourcePauseState>(state)
{
    public override async Task OnInitAtStart()
    {
        // Report reads LatestResourceList without a null check, so at startup it is only called
        // once the list is known to exist.
        if (AppRuntime.Preference.StatusCache.LatestResourceList is null)
        {
            await SwitchTo(TaskState.Default);
        }
        else
        {
            await Report();
        }
    }
    private async Task Report()
    {
        var installedResVer = AppRuntime.Preference.InstalledResourceVersion;
        await JsUtilities.ReportResource(new ResourceStatusEventArg
        {
            Status = "pause",
            Speed = 0,
            TotalSize = AppRuntime.Preference.StatusCache.LatestResourceList!.TotalSize,
            CurrentSize = AppRuntime.Preference.StatusCache.LatestResourceList.DownloadedSize,
            CurrentClientStatic = installedResVer.ClientStaticVersion,
            CurrentAssets = installedResVer.AssetsVersion,
            CurrentDll = installedResVer.DllVersion,
            CurrentRawFile = installedResVer.RawFileVersion
        });
    }
    public override async Task OnStart(object? argument)
    {
        if (AppRuntime.ResourceDownloader is not null)
        {
            // Pausing is skipped when no resource downloader is active, and the report still goes
            // out.
            await AppRuntime.ResourceDownloader.Pause();
        }
        await Task.Delay(100);
        await Report();
    }
    public override Task OnStop()
    {
        return Task.CompletedTask;
    }
}
