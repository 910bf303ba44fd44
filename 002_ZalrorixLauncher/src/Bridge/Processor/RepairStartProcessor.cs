using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("repair_start")]
public class RepairStartProcessor : ProtocolProcessor<RepairStartProcessor, UrlRequest>
{
    public RepairStartProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(UrlRequest data)
    {
        await AppRuntime.TaskMachine.SwitchState(TaskState.RepairingGame, data);
        return null;
    }
}
