/*
 * Holds launcher settings and a status cache in memory, and reads installed app info, SDK config
 * and resource version from disk on every property access. LoadLauncherSettings must run before
 * the settings are used; it loads them or falls back to defaults, then saves them back.
 */
using System.IO;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Utilities;
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Components;

public class LocalPreference
{
    public LauncherSettings LauncherSettings { get; set; }
    public LauncherStatusCache StatusCache { get; set; }

    public ZalrorixAppInfo InstalledAppInfo
    {
        get
        {
            // A new instance is read on each get, so callers see the current file contents but pay
            // for a read every time.
            ZalrorixAppInfo result = new ZalrorixAppInfo();
            result.Read(PathUtilities.AppInfoPath);
            return result;
        }
    }

    public ZalrorixSdkConfig InstalledAppSdkConfig
    {
        get
        {
            return ZalrorixSdkConfig.Read(PathUtilities.AppSdkConfigPath);
        }
    }

    public ZalrorixResourceVersion InstalledResourceVersion
    {
        get
        {
            ZalrorixResourceVersion result = new ZalrorixResourceVersion();
            result.Read(ResourceZipUtilities.VersionFilePath);
            return result;
        }
    }

    public void SaveLauncherSettings()
    {
        File.WriteAllBytes(PathUtilities.LauncherConfigFile, AesEncryption.Encrypt(JsonConvert.SerializeObject(LauncherSettings)));
        // The game path taken from AppRuntime.Preference is also written as plain text, separate
        // from the encrypted config.
        File.WriteAllText(PathUtilities.GameInstallInfoFile, AppRuntime.Preference.LauncherSettings.GamePath);
    }

    private T LoadSettingsInternal<T>(T defaultValue)
    {
        var path = PathUtilities.LauncherConfigFile;
        // A missing file, failed decryption or bad JSON all return defaultValue; those defaults
        // are never merged into a file that does load.
        if (!File.Exists(path)) return defaultValue;
        try
        {
            var value = AesEncryption.Decrypt(File.ReadAllBytes(path));
            return JsonConvert.DeserializeObject<T>(value);
        }
        catch (Exception)
        {
            return defaultValue;
        }
    }

    public void LoadLauncherSettings()
    {
        // The path is relative, so the default game folder is created under the current working
        // directory.
        DirectoryInfo zalrorixFolder = new DirectoryInfo("Zalrorix");
        if (!zalrorixFolder.Exists)
        {
            zalrorixFolder.Create();
        }
        
        LauncherSettings = LoadSettingsInternal(new LauncherSettings()
        {
            Language = "zh-cn",
            AutoStart = false,
            CloseAction = 1,
            SpeedLimit = 0,
            ExtractWhileDownloading = true,
            GamePath = zalrorixFolder.FullName
        });
    
        StatusCache = new LauncherStatusCache();
        // Saving right away leaves a populated, encrypted config file on disk after the first run.
        SaveLauncherSettings();
    }
}
