using System.Threading.Tasks;
using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("game_resume")]
public class GameResumeProcessor : ProtocolProcessor<GameResumeProcessor>
{
    public GameResumeProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        await AppRuntime.TaskMachine.SwitchState(TaskState.UpdatingGame, null);
        return null;
    }
}
