using System.Threading.Tasks;
using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("game_resource_resume")]
public class GameResourceResumeProcessor : ProtocolProcessor<GameResourceResumeProcessor>
{
    public GameResourceResumeProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        await AppRuntime.TaskMachine.SwitchState(TaskState.UpdatingResource, null);
        return null;
    }
}
