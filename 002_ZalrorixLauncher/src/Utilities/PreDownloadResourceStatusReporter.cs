/*
 * Produces the pre-download status for the JS side. Each report first lets the reconciler clear a
 * pre-download that is already installed. It then reads the status from the downloader held in
 * AppRuntime or, when there is none, from a fresh one created just to be read. The reconciler is
 * one static instance whose delegates read and write AppRuntime.Preference.
 */
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Utilities;

public static class PreDownloadResourceStatusReporter
{
    public static async Task<string> ReportCurrent()
    {
        await TryClearInstalledTaskAsync();
        var status = await CreateCurrentStatusAsync(
            AppRuntime.PreDownloadResourceDownloader,
            () => new ZalrorixResourcePreDownloader(),
            Reconciler.CreateInstalledStatus);
        await JsUtilities.ReportPreDownloadResource(status);
        return status.Status;
    }

    internal static async Task<PreDownloadResourceStatusEventArg> CreateCurrentStatusAsync(
        ZalrorixResourcePreDownloader? downloader,
        Func<ZalrorixResourcePreDownloader> downloaderFactory,
        Func<PreDownloadResourceStatusEventArg?> installedStatusLoader)
    {
        if (downloader is null)
        {
            // The fresh downloader is not stored in AppRuntime. If its Initialize returns false,
            // the remembered installed status is used, or else a zeroed "empty" status.
            downloader = downloaderFactory();
            if (!await downloader.Initialize())
            {
                return installedStatusLoader() ?? new PreDownloadResourceStatusEventArg
                {
                    Status = "empty",
                    AssetsVersion = 0,
                    ClientStaticVersion = 0,
                    DllVersion = 0,
                    RawFileVersion = 0,
                };
            }
        }

        // Running is checked first, so a running downloader reports "downloading" even if it is
        // also complete; a downloader that is neither running nor complete gives "pause".
        var status = downloader.IsRunning ? "downloading" : downloader.IsComplete ? "ready" : "pause";
        return downloader.CreateStatus(status);
    }

    internal static bool IsInstalled(ZalrorixResourceList? resourceList)
    {
        return Reconciler.IsInstalled(resourceList);
    }

    internal static async Task<string> ReportInstalledAsync(ZalrorixResourceList? resourceList)
    {
        await TryClearInstalledTaskAsync();
        // The result is ignored; ReportCurrent runs the clearing step again before building the
        // status.
        Reconciler.TryRememberInstalledRequest(resourceList);
        return await ReportCurrent();
    }

    internal static Task<bool> TryClearInstalledTaskAsync()
    {
        return Reconciler.TryClearInstalledTaskAsync(async () =>
        {
            var downloader = AppRuntime.PreDownloadResourceDownloader;
            if (downloader is not null)
            {
                await downloader.Pause();
            }

            if (AppRuntime.TaskMachine is not null)
            {
                await AppRuntime.TaskMachine.StopBackgroundState();
            }

            // The awaits above can let another downloader be assigned in the meantime, so only the
            // instance that was paused is dropped.
            if (ReferenceEquals(AppRuntime.PreDownloadResourceDownloader, downloader))
            {
                AppRuntime.PreDownloadResourceDownloader = null;
            }
        });
    }

    private static PreDownloadResourceReconciler Reconciler { get; } = new(
        () => AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList,
        cache => AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList = cache,
        () => AppRuntime.Preference.InstalledResourceVersion,
        () => AppRuntime.Preference.InstalledAppInfo.AppEnv,
        () => AppRuntime.Preference.StatusCache.InstalledPreDownloadResourceVersion,
        version => AppRuntime.Preference.StatusCache
            .InstalledPreDownloadResourceVersion = version);
}
