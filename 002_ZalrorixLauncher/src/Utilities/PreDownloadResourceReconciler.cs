/*
 * Decides whether a cached pre-download resource list is already installed, and keeps two records
 * in step: the pending pre-download cache and a remembered installed-task version. Every read and
 * write goes through delegates given to the constructor, so the class keeps no data of its own. A
 * list counts as installed when the stored installed version has the current app environment and
 * its four version strings parse to the list's four numbers. Clearing moves the installed version
 * into the remembered slot and empties the cache, and CreateInstalledStatus reports from that slot
 * only while the cache stays empty.
 */
using System.Globalization;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Utilities;

internal sealed class PreDownloadResourceReconciler
{
    public PreDownloadResourceReconciler(
        Func<ZalrorixResourceCache?> cacheLoader,
        Action<ZalrorixResourceCache?> cacheSaver,
        Func<ZalrorixResourceVersion?> installedVersionLoader,
        Func<string?> appEnvironmentLoader,
        Func<ZalrorixResourceVersion?> installedTaskLoader,
        Action<ZalrorixResourceVersion?> installedTaskSaver)
    {
        CacheLoader = cacheLoader;
        CacheSaver = cacheSaver;
        InstalledVersionLoader = installedVersionLoader;
        AppEnvironmentLoader = appEnvironmentLoader;
        InstalledTaskLoader = installedTaskLoader;
        InstalledTaskSaver = installedTaskSaver;
    }

    private Func<ZalrorixResourceCache?> CacheLoader { get; }
    private Action<ZalrorixResourceCache?> CacheSaver { get; }
    private Func<ZalrorixResourceVersion?> InstalledVersionLoader { get; }
    private Func<string?> AppEnvironmentLoader { get; }
    private Func<ZalrorixResourceVersion?> InstalledTaskLoader { get; }
    private Action<ZalrorixResourceVersion?> InstalledTaskSaver { get; }
    private Logger.ILogger Logger { get; } = AppRuntime.CreateLogger<PreDownloadResourceReconciler>();

    internal bool IsInstalled(ZalrorixResourceList? resourceList)
    {
        return TryGetInstalledVersion(resourceList, out _);
    }

    private bool TryGetInstalledVersion(
        ZalrorixResourceList? resourceList,
        out ZalrorixResourceVersion? installedVersion)
    {
        // This is set first so the early null-list return leaves it null. After a failed
        // comparison it may still hold the loaded record.
        installedVersion = null;
        if (resourceList is null)
        {
            return false;
        }

        try
        {
            installedVersion = InstalledVersionLoader();
            var appEnv = AppEnvironmentLoader();
            // Environments are compared after trimming, ordinally and case-sensitively, so " A "
            // matches "A" but "a" does not. A blank current environment never matches.
            return installedVersion is not null
                && !string.IsNullOrWhiteSpace(appEnv)
                && string.Equals(
                    installedVersion.AppEnv?.Trim(),
                    appEnv.Trim(),
                    StringComparison.Ordinal)
                && MatchesVersion(installedVersion.AssetsVersion, resourceList.AssetsVersion)
                && MatchesVersion(installedVersion.ClientStaticVersion, resourceList.ClientStaticVersion)
                && MatchesVersion(installedVersion.DllVersion, resourceList.DllVersion)
                && MatchesVersion(installedVersion.RawFileVersion, resourceList.RawFileVersion);
        }
        catch (Exception exception)
        {
            // A loader failure counts as not installed, so callers treat the list as still pending
            // instead of failing.
            Logger.LogWarning("Cannot verify installed pre-download resources: " + exception.Message);
            return false;
        }
    }

    internal async Task<bool> TryClearInstalledTaskAsync(Func<Task> stopTask)
    {
        var cache = CacheLoader();
        if (!IsInstalled(cache?.ResourceCache))
        {
            return false;
        }

        // The key is taken before stopping because stopTask may change the cache. The re-read
        // below then confirms the same list is still cached and still installed before anything is
        // cleared.
        var versionKey = cache!.ResourceCache!.VersionKey;
        await stopTask();

        var latestCache = CacheLoader();
        if (!string.Equals(versionKey, latestCache?.ResourceCache?.VersionKey, StringComparison.Ordinal)
            || !TryGetInstalledVersion(latestCache!.ResourceCache, out var installedVersion))
        {
            return false;
        }

        // The installed version is saved before the cache is cleared. CreateInstalledStatus
        // answers only while the cache is empty, so it finds the record as soon as the cache is
        // gone.
        InstalledTaskSaver(installedVersion);
        CacheSaver(null);
        Logger.LogInfo(
            "Cleared installed pre-download task: version=" +
            $"{latestCache.ResourceCache!.VersionKey}.");
        return true;
    }

    internal bool TryRememberInstalledRequest(ZalrorixResourceList? resourceList)
    {
        // A pending cached list blocks this, leaving that case to TryClearInstalledTaskAsync.
        if (CacheLoader() is not null || !TryGetInstalledVersion(resourceList, out var installedVersion))
        {
            return false;
        }

        InstalledTaskSaver(installedVersion);
        return true;
    }

    internal PreDownloadResourceStatusEventArg? CreateInstalledStatus()
    {
        if (CacheLoader() is not null)
        {
            return null;
        }

        var installedVersion = InstalledTaskLoader();
        if (installedVersion is null
            || !TryParseVersion(installedVersion.AssetsVersion, out var assetsVersion)
            || !TryParseVersion(installedVersion.ClientStaticVersion, out var clientStaticVersion)
            || !TryParseVersion(installedVersion.DllVersion, out var dllVersion)
            || !TryParseVersion(installedVersion.RawFileVersion, out var rawFileVersion))
        {
            return null;
        }

        // A list holding only the remembered versions is enough, because TryGetInstalledVersion
        // reads nothing else from it. If the installed resources have since moved to other
        // versions, the check fails and no status is produced.
        var resourceList = new ZalrorixResourceList
        {
            AssetsVersion = assetsVersion,
            ClientStaticVersion = clientStaticVersion,
            DllVersion = dllVersion,
            RawFileVersion = rawFileVersion,
        };
        // Besides the current-environment check inside TryGetInstalledVersion, the remembered
        // record's own environment must equal the installed one, so a record saved under another
        // environment is ignored.
        if (!TryGetInstalledVersion(resourceList, out var currentVersion)
            || !string.Equals(
                installedVersion.AppEnv?.Trim(),
                currentVersion!.AppEnv?.Trim(),
                StringComparison.Ordinal))
        {
            return null;
        }

        return new PreDownloadResourceStatusEventArg
        {
            Status = "installed",
            AssetsVersion = assetsVersion,
            ClientStaticVersion = clientStaticVersion,
            DllVersion = dllVersion,
            RawFileVersion = rawFileVersion,
        };
    }

    private static bool MatchesVersion(string? installedVersion, int targetVersion)
    {
        // A negative target never matches. For example, installed "12" against 12 is true, " 12 "
        // also parses under NumberStyles.Integer, and "-1" is rejected by TryParseVersion.
        return targetVersion >= 0
            && TryParseVersion(installedVersion, out var version)
            && version == targetVersion;
    }

    private static bool TryParseVersion(string? value, out int version)
    {
        return int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out version)
            && version >= 0;
    }
}
