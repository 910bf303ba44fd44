/*
 * Answers the version query with the launcher version, a fixed channel, the Prod environment and
 * the installed game's version, environment and build id. When ENV.Version is null, no reply is
 * sent at all and null is returned.
 */
using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("version")]
public class VersionProcessor(string name) : ProtocolProcessor<VersionProcessor>(name) {
    public override async Task<object?> OnExecute(string data) {
        var launcherPatchVersion = ENV.Version;
        if (launcherPatchVersion != null) {
            var gameInfo = AppRuntime.Preference.InstalledAppInfo;
            var version = new ZalrorixVersion {
                LauncherVersion = launcherPatchVersion.ToString(),
                GameVersion = gameInfo.AppClientVersion ?? string.Empty,
                Channel = "renriza_gf",
                LauncherEnv = LauncherEnv.Prod.ToString(),
                GameEnv = gameInfo.AppEnv ?? string.Empty,
                GameBuildId = gameInfo.BuildId,
                BuildId = "0",
            };
            await Return(version);
        }

        return null;
    }
}
