/*
 * Exposes download-task state as typed properties over AppRuntime.Cache, each bound to a fixed
 * "Task.*" key. The class keeps no fields, so every instance reads and writes the same stored
 * values. Getters pass 0, null or 0L as the default for a missing key.
 */
namespace Zalrorix.Launcher.Models;

public class LauncherStatusCache {
    
    public TaskState LatestState {
        // The enum is stored as its int value, so the default 0 maps to whichever TaskState member
        // has value 0. Renumbering the enum changes what previously stored values mean.
        get => (TaskState)AppRuntime.Cache.GetInt("Task.State", 0);
        set => AppRuntime.Cache.SetInt("Task.State", (int)value);
    }

    /// <summary>
    /// 当前正在下载的游戏版本
    /// </summary>
    public string DownloadingGameVersion {
        get => AppRuntime.Cache.GetString("Task.DownloadingGameVersion", null);
        // Key strings must stay the same across builds; a renamed key loses everything written
        // under the old one.
        set => AppRuntime.Cache.SetString("Task.DownloadingGameVersion", value);
    }
    
    /// <summary>
    /// 最近一次下载的url的缓存
    /// </summary>
    public string LatestGameDownloadUrl {
        get => AppRuntime.Cache.GetString("Task.LatestDownloadUrl", null);
        set => AppRuntime.Cache.SetString("Task.LatestDownloadUrl", value);
    }
    
    /// <summary>
    /// 当前正在下载的更新
    /// </summary>
    public string DownloadingLauncherVersion {
        get => AppRuntime.Cache.GetString("Task.DownloadingLauncherVersion", null);
        set => AppRuntime.Cache.SetString("Task.DownloadingLauncherVersion", value);
    }
    
    /// <summary>
    /// 最近一次下载的启动器更新的url
    /// </summary>
    public string LatestLauncherDownloadUrl {
        get => AppRuntime.Cache.GetString("Task.LatestLauncherDownloadUrl", null);
        set => AppRuntime.Cache.SetString("Task.LatestLauncherDownloadUrl", value);
    }

    public long LatestPackageSize {
        // Stored as a long, so sizes above the int range round-trip intact.
        get => AppRuntime.Cache.GetLong("Task.LatestPackageSize", 0L);
        set => AppRuntime.Cache.SetLong("Task.LatestPackageSize", value);
    }

    public ZalrorixResourceCache LatestResourceList {
        get => AppRuntime.Cache.GetObject<ZalrorixResourceCache>("Task.LatestResourceList", null);
        // Whole objects go through SetObject and GetObject. The getter yields null when nothing
        // was stored, so callers must check before reading fields.
        set => AppRuntime.Cache.SetObject("Task.LatestResourceList", value);
    }

    public ZalrorixResourceCache LatestPreDownloadResourceList {
        get => AppRuntime.Cache.GetObject<ZalrorixResourceCache>("Task.LatestPreDownloadResourceList", null);
        set => AppRuntime.Cache.SetObject("Task.LatestPreDownloadResourceList", value);
    }

    /// <summary>
    /// 对应 <see cref="LatestPreDownloadResourceList"/> 的最终资源版本快照。
    /// </summary>
    public ZalrorixResourceVersion InstalledPreDownloadResourceVersion {
        get => AppRuntime.Cache.GetObject<ZalrorixResourceVersion>("Task.InstalledPreDownloadResourceVersion", null);
        // Must be updated together with LatestPreDownloadResourceList, since the two are meant to
        // describe the same pre-download.
        set => AppRuntime.Cache.SetObject("Task.InstalledPreDownloadResourceVersion", value);
    }
}
