using System.Diagnostics;
using System.IO;
using Zalrorix.Launcher.Bridge.Protocol;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("open_game_path")]
public class OpenGamePathProcessor : ProtocolProcessor<OpenGamePathProcessor>
{
    public OpenGamePathProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        try
        {
            string path = AppRuntime.Preference.LauncherSettings.GamePath;
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                Process.Start("explorer.exe", path);
            }
            await ReturnSuccess();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex.Message);
            await ReturnFailure();
        }

        return null;
    }
}
