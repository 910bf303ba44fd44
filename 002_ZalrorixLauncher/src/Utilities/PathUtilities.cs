/*
 * Builds the file and folder paths the launcher uses. Launcher data lives in a fixed per-user
 * folder. Game, download and app-info paths hang off the game path in the saved launcher settings,
 * so those work only once settings are loaded. Several getters create their folder, or for the
 * cache file a "{}" file, on every read, so just asking for the path can touch the disk.
 */
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Utilities;

public static class PathUtilities
{
    public static string GameDataDir
    {
        get
        {
            // %USERPROFILE%\AppData\Local
            // %USERPROFILE%\AppData\Roaming
            // %USERPROFILE%\AppData\LocalLow
            var dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "..",
                "LocalLow",
                "lanmevia",
                "Zalrorix");
            // ApplicationData is the Roaming folder, and ".." steps to its parent to reach
            // LocalLow. Path.Combine does not collapse "..", so dataDir keeps that segment.
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            return dataDir;
        }
    }

    public static string LauncherDataDir
    {
        get
        {
            // %USERPROFILE%\AppData\Local
            // %USERPROFILE%\AppData\Roaming
            // %USERPROFILE%\AppData\LocalLow
            var dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "..",
                "LocalLow",
                "lanmevia",
                "ZalrorixLauncher",
                "renriza_gf",
                LauncherEnv.Prod.ToString());
            // Because the folder is created here, LauncherConfigFile, GameInstallInfoFile and
            // BackgroundCachePath point into a folder that exists once they are read.
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            return dataDir;
        }
    }

    public static string LauncherConfigFile
    {
        get
        {
            return Path.Combine(LauncherDataDir, "config.lmc");
        }
    }

    public static string GameInstallInfoFile
    {
        get
        {
            return Path.Combine(LauncherDataDir, "install_path");
        }
    }

    public static string WebViewCacheDir
    {
        get
        {
            var cachePath = Path.Combine(LauncherDataDir, "WebView");
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }

            return cachePath;
        }
    }

    public static string LocalCachePath
    {
        get
        {
            var cachePath = Path.Combine(LauncherDataDir, "cache.lmc");
            if (!File.Exists(cachePath))
            {
                // A missing cache file is seeded with an empty JSON object, so a later read finds
                // parseable content instead of no file.
                File.WriteAllText(cachePath, "{}");
            }

            return cachePath;
        }
    }

    public static string LauncherLogDirectoryPath
    {
        get
        {
            var logPath = Path.Combine(LauncherDataDir, "Logs");
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            return logPath;
        }
    }

    /// <summary>
    /// Captured once when the class is first used, so every read of LauncherLogFilePath in one
    /// process names the same log file.
    /// </summary>
    public static DateTime Time { get; } = DateTime.Now;

    public static string LauncherLogFilePath
    {
        get
        {
            return Path.Combine(LauncherLogDirectoryPath, $"Launcher-{Time:yy-MM-dd-HH-mm-ss}.lmlog");
        }
    }

    public static string BackgroundCachePath
    {
        get
        {
            return Path.Combine(LauncherDataDir, "bg.png");
        }
    }

    public static string InstallDir
    {
        get
        {
            return Path.Combine(AppRuntime.Preference.LauncherSettings.GamePath, "Bin");
        }
    }

    public static string AppInfoPath
    {
        get
        {
            // GameStatusReporter builds this same path on its own to detect an installed game, so
            // a change here needs the matching change there.
            return Path.Combine(InstallDir, "Zalrorix_Data", "StreamingAssets", "app_info");
        }
    }

    public static string AppSdkConfigPath
    {
        get
        {
            return Path.Combine(InstallDir, "Zalrorix_Data", "StreamingAssets", "app_config.json");
        }
    }

    public static string GameExePath
    {
        get
        {
            return Path.Combine(InstallDir, "Zalrorix.exe");
        }
    }

    public static string DownloadDir
    {
        get
        {
            var cachePath = Path.Combine(AppRuntime.Preference.LauncherSettings.GamePath, "DownloadCache");
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }

            return cachePath;
        }
    }

    public static string DownloadPath
    {
        get
        {
            var gameVersion = AppRuntime.Preference.StatusCache.DownloadingGameVersion;
            // This matches the file name GameStatusReporter checks. Because the version is in the
            // name, each downloading version gets its own zip.
            return Path.Combine(DownloadDir, "Download-" + gameVersion + ".zip");
        }
    }

    public static string LauncherDownloadPath
    {
        get
        {
            var cachePath = Path.Combine(AppRuntime.Preference.LauncherSettings.GamePath, "DownloadCache");
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }

            var launcherVersion = AppRuntime.Preference.StatusCache.DownloadingLauncherVersion;

            return Path.Combine(cachePath, "LauncherUpdate-" + launcherVersion + ".exe");
        }
    }

    public static long GetFreeDiskSpace(this string path)
    {
        // Separators are unified to "/" and both sides are upper-cased. For example, "d:\Games"
        // becomes "D:/GAMES" and matches the root "D:\" as "D:/". The first matching drive wins,
        // and 0 is returned when none matches, such as for a relative path.
        var checkPath = path.Replace("\\", "/");
        var allDrives = DriveInfo.GetDrives();
        long freeSpace = 0;
        foreach (var drive in allDrives)
            if (checkPath.ToUpper().StartsWith(drive.RootDirectory.FullName.ToUpper().Replace("\\", "/")))
            {
                freeSpace = drive.AvailableFreeSpace;
                break;
            }
        return freeSpace;
    }
}
