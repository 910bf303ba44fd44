using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("repair_cancel")]
public class RepairCancelProcess : ProtocolProcessor<RepairCancelProcess>
{
    public RepairCancelProcess(string name) : base(name) {}

    public override async Task<object?> OnExecute(string data)
    {
        await AppRuntime.TaskMachine.SwitchState(TaskState.Default, null);
        await Utilities.JsUtilities.ReportGame(new GameStatusEventArg
                                                {
                                                    Status = "ready",
                                                    CurrentSize = 1,
                                                    Speed = 0,
                                                    TotalSize = 1,
                                                    GameVersion = AppRuntime.Preference.InstalledAppInfo.AppClientVersion
                                                }
        );
        
        return null;
    }
}
