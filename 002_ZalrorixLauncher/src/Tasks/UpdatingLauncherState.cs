/*
 * Starts the external launcher updater from the cached download URL and exits the process when it
 * has started. A counter goes up on every OnStart and OnStop; each run keeps its own number and,
 * after each await, stops quietly if the counter moved or the state changed, so only the latest
 * run that is still current switches state or reports. When the URL is empty or the launch fails,
 * it returns to Default and reports "wait_update" with the pending launcher version.
 */
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalrorix.Launcher.Tasks;

[LauncherState(TaskState.UpdatingLauncher)]
public class UpdatingLauncherState(TaskState state) : BaseState<UpdatingLauncherState>(state)
{
    /// <summary>
    /// Run counter shared by OnStart and OnStop and updated atomically.
    /// </summary>
    private int updateAttempt;

    public override async Task OnInitAtStart()
    {
        await SwitchTo(TaskState.Default);
    }

    public override async Task OnStart(object? argument)
    {
        // The first run gets 1; if OnStop runs during LaunchAsync the counter becomes 2 and the
        // check after the launch ends this run.
        var attempt = Interlocked.Increment(ref updateAttempt);
        var updateUrl = AppRuntime.Preference.StatusCache.LatestLauncherDownloadUrl;
        if (string.IsNullOrWhiteSpace(updateUrl))
        {
            Logger.LogError("Launcher update url is empty.");
            if (AppRuntime.TaskMachine.CurrentState == TaskState.UpdatingLauncher)
            {
                await SwitchTo(TaskState.Default);
            }
            if (attempt == Volatile.Read(ref updateAttempt)
                && AppRuntime.TaskMachine.CurrentState == TaskState.Default)
            {
                await ReportRetryStatusAsync();
                await JsUtilities.ReportError("启动更新器失败，请稍后重试");
            }
            return;
        }

        var launchResult = await SelfUpdateService.LaunchAsync(updateUrl)
            ?? SelfUpdateLaunchResult.Failed("Updater returned no launch result.");
        if (attempt != Volatile.Read(ref updateAttempt)
            || AppRuntime.TaskMachine.CurrentState != TaskState.UpdatingLauncher)
        {
            return;
        }

        if (launchResult.Status == SelfUpdateLaunchStatus.Started)
        {
            // The process ends here, so nothing after this call runs.
            Environment.Exit(0);
            return;
        }

        await SwitchTo(TaskState.Default);
        if (attempt != Volatile.Read(ref updateAttempt)
            || AppRuntime.TaskMachine.CurrentState != TaskState.Default)
        {
            return;
        }

        await ReportRetryStatusAsync();
        // Other non-started results report the retry status without an error message.
        if (launchResult.Status == SelfUpdateLaunchStatus.Failed)
        {
            Logger.LogError("Cannot start launcher updater: " + launchResult.ErrorMessage);
            await JsUtilities.ReportError("启动更新器失败，请稍后重试");
        }
    }

    public override Task OnStop()
    {
        Interlocked.Increment(ref updateAttempt);
        return Task.CompletedTask;
    }

    private static async Task ReportRetryStatusAsync()
    {
        await JsUtilities.ReportLauncher(new LauncherStatusEventArg
        {
            Status = "wait_update",
            LauncherVersion = AppRuntime.Preference.StatusCache.DownloadingLauncherVersion
        });
    }
}
