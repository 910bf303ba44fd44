using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("game_resource_pause")]
public class GameResourcePauseProcessor : ProtocolProcessor<GameResourcePauseProcessor>
{
    public GameResourcePauseProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        // The command's data is ignored; the resource pause state is entered with no data.
        await AppRuntime.TaskMachine.SwitchState(TaskState.ResourceDownloadPaused, null);
        return null;
    }
}
