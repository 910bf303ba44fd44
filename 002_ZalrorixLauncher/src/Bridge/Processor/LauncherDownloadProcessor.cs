using System.Threading.Tasks;
using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("starter_download")]
public class LauncherDownloadProcessor : ProtocolProcessor<LauncherDownloadProcessor, GameDownloadInfo>
{
    public LauncherDownloadProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(GameDownloadInfo data)
    {
        AppRuntime.Preference.StatusCache.LatestLauncherDownloadUrl = data.Url;
        AppRuntime.Preference.StatusCache.DownloadingLauncherVersion = data.Version;
        if (AppRuntime.TaskMachine.CurrentState == TaskState.UpdatingLauncher)
        {
            await AppRuntime.TaskMachine.RestartStateAsync(TaskState.UpdatingLauncher, data);
        }
        else
        {
            await AppRuntime.TaskMachine.SwitchState(TaskState.UpdatingLauncher, data);
        }

        return null;
    }
}
