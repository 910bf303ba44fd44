using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks;
using Zalrorix.Launcher.Tasks.Core;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("uninstall_game")]
public class UninstallGameProcessor : ProtocolProcessor<UninstallGameProcessor>
{
    public UninstallGameProcessor(string name) : base(name) { }

    public override Task<object?> OnExecute(string data)
    {
        var taskMachine = AppRuntime.TaskMachine;
        if (taskMachine == null)
        {
            return Task.FromResult<object?>(null);
        }

        var state = taskMachine.CurrentState;
        if (state == TaskState.UpdatingLauncher)
        {
            return Task.FromResult<object?>(null);
        }

        if (state == TaskState.UninstallingGame)
        {
            return Task.FromResult<object?>(null);
        }

        _ = StartUninstallAsync(taskMachine);
        return Task.FromResult<object?>(null);
    }

    private async Task StartUninstallAsync(LauncherTaskMachine taskMachine)
    {
        if (taskMachine.CurrentState == TaskState.UpdatingLauncher)
        {
            return;
        }

        try
        {
            await taskMachine.SwitchState(TaskState.UninstallingGame);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Cannot start game uninstall: {ex.Message}");
            try
            {
                await Utilities.JsUtilities.ReportError("卸载游戏失败，请稍后重试");
            }
            catch (Exception reportEx)
            {
                Logger.LogWarning($"Cannot report uninstall start failure: {reportEx.Message}");
            }
        }
    }
}
