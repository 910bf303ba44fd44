using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("game_init")]
public class GameInitProcessor : ProtocolProcessor<GameInitProcessor, GameInit>
{
    public GameInitProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(GameInit data)
    {
        // The URL and version are stored before the state changes.
        AppRuntime.Preference.StatusCache.LatestGameDownloadUrl = data.Url;
        AppRuntime.Preference.StatusCache.DownloadingGameVersion = data.Version;
        // A game_init that arrives during an update restarts that update with the new data instead
        // of switching into the state it is already in.
        if (AppRuntime.TaskMachine.CurrentState == TaskState.UpdatingGame)
        {
            await AppRuntime.TaskMachine.RestartStateAsync(TaskState.UpdatingGame, data);
        }
        else
        {
            await AppRuntime.TaskMachine.SwitchState(TaskState.UpdatingGame, data);
        }

        return null;
    }
}
