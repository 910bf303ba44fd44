/*
 * Works out one game status for the JS side and sends it through JsUtilities.ReportGame. It checks
 * in a fixed order: an uninstall task in progress, then an installed build whose app_info file
 * exists under the game path, then a download zip for the cached downloading version, and finally
 * "empty". The first matching case reports and returns, so later checks never run. Only the
 * download cases fill in sizes, and only "ready" fills in version, environment and build id.
 */
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Utilities;

// Reports the launcher's current game installation status to the JS bridge.
public static class GameStatusReporter
{
    public static async Task ReportCurrentAsync()
    {
        // The uninstall task takes precedence over the on-disk install state.
        if (AppRuntime.TaskMachine?.CurrentState == TaskState.UninstallingGame)
        {
            await ReportAsync("uninstalling", 0, 0, string.Empty, string.Empty, string.Empty);
            return;
        }

        var preference = AppRuntime.Preference;
        ZalrorixAppInfo installedInfo;
        try
        {
            // Any exception from reading the stored install info falls back to a
            // default-constructed record instead of failing the whole report.
            installedInfo = preference.InstalledAppInfo;
        }
        catch
        {
            installedInfo = new ZalrorixAppInfo();
        }

        var gamePath = preference.LauncherSettings?.GamePath;
        // A blank or missing game path leaves this null, which fails the "ready" check below
        // instead of building a path from nothing.
        var appInfoPath = string.IsNullOrWhiteSpace(gamePath)
            ? null
            : Path.Combine(gamePath, "Bin", "Zalrorix_Data", "StreamingAssets", "app_info");

        // Game files present on disk: report ready with the installed build info.
        if (!string.IsNullOrWhiteSpace(installedInfo.AppClientVersion)
            && !string.IsNullOrWhiteSpace(appInfoPath)
            && File.Exists(appInfoPath))
        {
            await ReportAsync(
                "ready",
                0,
                0,
                installedInfo.AppClientVersion,
                installedInfo.AppEnv,
                installedInfo.BuildId);
            return;
        }

        var cache = preference.StatusCache;
        var downloadVersion = cache.DownloadingGameVersion;
        var downloadPath = string.IsNullOrWhiteSpace(gamePath)
            ? null
            : Path.Combine(gamePath, "DownloadCache", "Download-" + downloadVersion + ".zip");

        // A download package is on disk: distinguish a download that reached
        // the expected package size from one that stopped short.
        if (!string.IsNullOrWhiteSpace(downloadPath) && File.Exists(downloadPath))
        {
            var currentSize = new FileInfo(downloadPath).Length;
            var totalSize = cache.LatestPackageSize;
            // Only exact byte equality counts. For example, 1,048,576 bytes on disk against a
            // cached size of 1,048,576 gives "download_complete", while 524,288 gives "pause". A
            // file larger than the cached size also reports "pause".
            var status = currentSize == totalSize ? "download_complete" : "pause";

            await ReportAsync(status, currentSize, totalSize, string.Empty, string.Empty, string.Empty);
            return;
        }

        // Reached when nothing is installed and no download file exists, including when the game
        // path is blank.
        await ReportAsync("empty", 0, 0, string.Empty, string.Empty, string.Empty);
    }

    private static async Task ReportAsync(
        string status,
        long currentSize,
        long totalSize,
        string gameVersion,
        string gameEnv,
        string gameBuildId)
    {
        await JsUtilities.ReportGame(new GameStatusEventArg
        {
            Status = status,
            CurrentSize = currentSize,
            TotalSize = totalSize,
            GameVersion = gameVersion,
            GameEnv = gameEnv,
            GameBuildId = gameBuildId
        });
    }
}
