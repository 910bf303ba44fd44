using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("setting")]
public class SettingReadProcessor : ProtocolProcessor<SettingReadProcessor>
{
    public SettingReadProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        await Return(AppRuntime.Preference.LauncherSettings);

        return null;
    }
}
