using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("game_resource_download")]
public class GameResourceDownloadProcessor : ProtocolProcessor<GameResourceDownloadProcessor, ZalrorixResourceList>
{
    public GameResourceDownloadProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(ZalrorixResourceList data)
    {
        // The resource list parsed from the page's JSON becomes the new state's data.
        await AppRuntime.TaskMachine.SwitchState(TaskState.UpdatingResource, data);
        return null;
    }
}
