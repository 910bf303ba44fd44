using System.Threading.Tasks;
using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("get_game_path")]
public class GetGamePathProcessor : ProtocolProcessor<GetGamePathProcessor>
{
    public GetGamePathProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        var path = AppRuntime.Preference.LauncherSettings.GamePath;
        var installedAppInfo = AppRuntime.Preference.InstalledAppInfo;

        var result = new GamePathInfo()
        {
            Path = path,
            AvailableSpace = path.GetFreeDiskSpace(),
            GameBuildId = installedAppInfo.BuildId,
            GameEnv = installedAppInfo.AppEnv,
            GameVersion = installedAppInfo.AppClientVersion
        };

        await Return(result);

        return null;
    }
}
