using System.IO;
using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("locate_game_path")]
public class LocateGamePathProcessor : ProtocolProcessor<LocateGamePathProcessor>
{
    private Dictionary<LauncherEnv, List<string>> rules;
    
    public LocateGamePathProcessor(string name) : base(name)
    {
        rules = new Dictionary<LauncherEnv, List<string>>
        {
            { LauncherEnv.DEV, new List<string> { "dev", "gm" } },
            { LauncherEnv.Beta, new List<string> { "week", "beta" } },
            { LauncherEnv.Prod, new List<string> { "pre", "prod" } },
        };
    }

    public override async Task<object?> OnExecute(string data)
    {
        if (AppRuntime.TaskMachine.CurrentState != TaskState.Default)
        {
            return base.OnExecute(data);
        }

        var ofd = new System.Windows.Forms.OpenFileDialog() { Title = "Select game path", Filter = @"Zalrorix|Zalrorix.exe" };
        var result = ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        if (result)
        {
            // D:\Game\Zalrorix\game\Zalrorix.exe
            var exeDirectory = Path.GetDirectoryName(ofd.FileName); // D:\Game\Zalrorix\game
            var rootPath = Path.GetDirectoryName(exeDirectory); // D:\Game\Zalrorix
            var gameParentPath = new DirectoryInfo(Path.Combine(exeDirectory!, "..")); // D:\Game
            
            Logger.LogInfo("Locate game at: " + gameParentPath.FullName);
            
            // D:\Game\Zalrorix\game\Zalrorix_Data\StreamingAssets\app_info
            var appInfoPath = Path.Combine(exeDirectory!, "Zalrorix_Data", "StreamingAssets", "app_info");  
            if (File.Exists(appInfoPath))
            {
                var appInfo = new ZalrorixAppInfo();
                appInfo.Read(appInfoPath);

                var launcherChannel = "renriza_gf";
                if (appInfo.Channel != launcherChannel)
                {
                    Logger.LogError($"Game channel \"{appInfo.Channel}\" does not match launcher channel \"{launcherChannel}\"");
                    await JsUtilities.ReportError("所选游戏与当前启动器不属于同一渠道，请下载对应渠道的启动器后再进行关联");
                    return base.OnExecute(data);
                }

                var launcherEnv = LauncherEnv.Prod;
                if (rules.TryGetValue(launcherEnv, out var env))
                {
                    if (!env.Contains(appInfo.AppEnv.ToLower()))
                    {
                        Logger.LogError($"Cannot bind game. Game env \"{appInfo.AppEnv}\" does not match launcher env \"{launcherEnv.ToString()}\" rule {string.Join(",", env)}.");
                        await JsUtilities.ReportError("所选游戏与当前启动器不属于同一环境，请下载对应环境的启动器后再进行关联");
                        return base.OnExecute(data);
                    }
                }
                else
                {
                    Logger.LogError($"Cannot bind game. Launcher env \"{launcherEnv}\" is not in rule dictionary.");
                    await JsUtilities.ReportError("所选游戏与当前启动器不属于同一环境，请下载对应环境的启动器后再进行关联");
                    return base.OnExecute(data);
                }

                AppRuntime.Preference.LauncherSettings.GamePath = rootPath!;
                AppRuntime.Preference.SaveLauncherSettings();
                
                await Return(new GamePathInfo
                             {
                                 Path = gameParentPath.FullName,
                                 AvailableSpace = gameParentPath.FullName.GetFreeDiskSpace(),
                                 GameVersion = appInfo.AppClientVersion,
                                 GameEnv = appInfo.AppEnv,
                                 GameBuildId = appInfo.BuildId
                             }
                );
            }
            else
            {
                Logger.LogError($"Cannot bind game. App info is not exist in \"{appInfoPath}\"");
                await JsUtilities.ReportError("所选游戏包体异常，请确认关联游戏包正确后再进行操作");
            }
        }

        return base.OnExecute(data);
    }
}
