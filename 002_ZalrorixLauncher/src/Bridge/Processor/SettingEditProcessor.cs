using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("setting_edit")]
public class SettingEditProcessor : ProtocolProcessor<SettingEditProcessor, LauncherSettings>
{
    public SettingEditProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(LauncherSettings data)
    {
        if (data.AutoStart != AppRuntime.Preference.LauncherSettings.AutoStart)
        {
            AutoStartUtilities.Set(data.AutoStart);
        }
        AppRuntime.Preference.LauncherSettings = data;
        if (data.GamePath.Contains(@"\\"))
        {
            data.GamePath = data.GamePath.Replace(@"\\", @"\");
        }
        AppRuntime.Preference.SaveLauncherSettings();
        await ReturnSuccess();
        return base.OnExecute(data);
    }
}
