using System.Diagnostics;
using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("open_log_game")]
public class OpenGameLogProcessor : ProtocolProcessor<OpenGameLogProcessor>
{
    public OpenGameLogProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        try
        {
            Process.Start("explorer.exe", PathUtilities.GameDataDir);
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
