/*
 * Tests that launcher settings and the status cache survive being reloaded from disk, that an
 * unreadable cache file is reset, and that the encrypted app info file can be parsed and
 * round-tripped. Each test works through AppRuntime and the file paths that
 * LauncherTestEnvironment sets up.
 */
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tests;

public class SettingsAndCacheTests : LauncherTestEnvironment
{
    [Fact]
    public void SettingsAndStatusCacheSurviveAReload()
    {
        AppRuntime.Preference.LauncherSettings.SpeedLimit = 4;
        AppRuntime.Preference.SaveLauncherSettings();
        // These status cache values are assigned without any save call, so the reload below
        // expects them to be persisted as soon as they are set.
        AppRuntime.Preference.StatusCache.LatestResourceList =
            new ZalrorixResourceCache(new ZalrorixResourceList { AssetsVersion = 9 });
        AppRuntime.Preference.StatusCache.LatestPackageSize = 1234;

        // A fresh LocalCache makes the reload read what was written to disk, not the instance that
        // took the writes.
        AppRuntime.Cache = new LocalCache();
        var reloaded = new LocalPreference();
        reloaded.LoadLauncherSettings();

        Assert.Equal(4, reloaded.LauncherSettings.SpeedLimit);
        // The game path is also expected to be written to the install info file as plain text.
        Assert.Equal(AppRuntime.Preference.LauncherSettings.GamePath, File.ReadAllText(PathUtilities.GameInstallInfoFile));
        Assert.Equal(9, reloaded.StatusCache.LatestResourceList.ResourceCache.AssetsVersion);
        Assert.Equal(1234, reloaded.StatusCache.LatestPackageSize);
    }

    [Fact]
    public void UnreadableCacheStartsEmpty()
    {
        AppRuntime.Cache.SetString("key", "value");
        // These three bytes cannot be decrypted, so constructing the cache must discard the
        // earlier entry.
        File.WriteAllBytes(PathUtilities.LocalCachePath, [1, 2, 3]);

        var cache = new LocalCache();

        Assert.Null(cache.GetString("key"));
        // The unreadable file is replaced by an encrypted empty JSON object.
        Assert.Equal("{}", AesEncryption.Decrypt(File.ReadAllBytes(PathUtilities.LocalCachePath)));
    }

    [Fact]
    public void AppInfoFileIsRead()
    {
        var path = Path.Combine(Root, "app_info");
        // The file holds Base64 of AES-encrypted key=value pairs split by commas and newlines. The
        // leading spaces, the unknown "other" key and the '=' inside config_url's value must not
        // disturb parsing.
        File.WriteAllText(path, Convert.ToBase64String(AesEncryption.Encrypt("region=cn, env=prod,\nchannel=renriza_gf,client_version=1.4.2,build_id=88,other=x,config_url=https://gm.example/config?region=cn")));

        var appInfo = new ZalrorixAppInfo();
        appInfo.Read(path);

        Assert.Equal(("cn", "prod", "renriza_gf", "1.4.2", "88", "https://gm.example/config?region=cn"),
            (appInfo.AppRegion, appInfo.AppEnv, appInfo.Channel, appInfo.AppClientVersion, appInfo.BuildId, appInfo.GmUrl));
    }

    [Fact]
    public void WrittenAppInfoIsReadBack()
    {
        var path = Path.Combine(Root, "app_info");
        new ZalrorixAppInfo { AppEnv = "prod", Channel = "renriza_gf" }.Write(path);

        var appInfo = new ZalrorixAppInfo();
        appInfo.Read(path);

        // BuildId was never set, so it is expected to read back as "0".
        Assert.Equal(("prod", "renriza_gf", "0"), (appInfo.AppEnv, appInfo.Channel, appInfo.BuildId));
    }
}
