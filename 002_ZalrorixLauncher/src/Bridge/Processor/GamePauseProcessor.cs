using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("game_pause")]
public class GamePauseProcessor : ProtocolProcessor<GamePauseProcessor>
{
    public GamePauseProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        // The command's data is ignored; the pause state is entered with no data.
        await AppRuntime.TaskMachine.SwitchState(TaskState.GameDownloadPaused, null);
        return null;
    }
}
