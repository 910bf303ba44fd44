using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

/// <summary>
/// 游戏资源下载状态。
/// </summary>
public class ResourceStatusEventArg {
    /// <summary>
    /// 下载状态。
    /// </summary>
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("assets_current")]
    public string CurrentAssets { get; set; }

    [JsonProperty("raw_file_current")]
    public string CurrentRawFile { get; set; }

    [JsonProperty("client_static_current")]
    public string CurrentClientStatic { get; set; }

    [JsonProperty("dll_current")]
    public string CurrentDll { get; set; }

    /// <summary>
    /// 当前下载速度。
    /// 单位为 B/s。
    /// </summary>
    [JsonProperty("speed")]
    public int Speed { get; set; }

    /// <summary>
    /// 当前下载大小。
    /// 小于1MB的内容不计量。
    /// 单位为 MB。
    /// </summary>
    [JsonProperty("current_size")]
    public long CurrentSize { get; set; }

    /// <summary>
    /// 本次下载的总大小。
    /// 小于1MB的内容不计量。
    /// 单位为 MB。
    /// </summary>
    [JsonProperty("total_size")]
    public long TotalSize { get; set; }
}

/// <summary>
/// 游戏版本下载数据包状态
/// </summary>
public class GameStatusEventArg {
    /// <summary>
    /// 下载状态。
    /// </summary>
    [JsonProperty("status")]
    public string Status { get; set; } = "empty";

    /// <summary>
    /// 当前下载速度。
    /// 单位为 B/s。
    /// </summary>
    [JsonProperty("speed")]
    public int Speed { get; set; }

    /// <summary>
    /// 当前下载大小。
    /// 小于1MB的内容不计量。
    /// 单位为 MB。
    /// </summary>
    [JsonProperty("current_size")]
    public long CurrentSize { get; set; }

    /// <summary>
    /// 本次下载的总大小。
    /// 小于1MB的内容不计量。
    /// 单位为 MB。
    /// </summary>
    [JsonProperty("total_size")]
    public long TotalSize { get; set; }

    /// <summary>
    /// 游戏构建 ID。
    /// </summary>
    [JsonProperty("game_build_id")]
    public string GameBuildId { get; set; } = string.Empty;

    /// <summary>
    /// 游戏环境
    /// </summary>
    [JsonProperty("game_env")]
    public string GameEnv { get; set; } = string.Empty;
    
    /// <summary>
    /// 游戏版本
    /// </summary>
    [JsonProperty("game_version")]
    public string GameVersion { get; set; } = string.Empty;
}

/// <summary>
/// Launcher self-update status sent to the web page; status starts as "empty".
/// </summary>
public class LauncherStatusEventArg {
    /// <summary>
    /// 下载状态。
    /// </summary>
    [JsonProperty("status")]
    public string Status { get; set; } = "empty";

    /// <summary>
    /// 当前下载速度。
    /// 单位为 B/s。
    /// </summary>
    [JsonProperty("speed")]
    public int Speed { get; set; }

    /// <summary>
    /// 当前下载大小。
    /// 小于1MB的内容不计量。
    /// 单位为 MB。
    /// </summary>
    [JsonProperty("current_size")]
    public long CurrentSize { get; set; }

    /// <summary>
    /// 本次下载的总大小。
    /// 小于1MB的内容不计量。
    /// 单位为 MB。
    /// </summary>
    [JsonProperty("total_size")]
    public long TotalSize { get; set; }

    /// <summary>
    /// 游戏构建 ID。
    /// </summary>
    [JsonProperty("game_build_id")]
    public string GameBuildId { get; set; } = string.Empty;

    /// <summary>
    /// 游戏环境
    /// </summary>
    [JsonProperty("game_env")]
    public string GameEnv { get; set; } = string.Empty;
    
    /// <summary>
    /// 启动器版本
    /// </summary>
    [JsonProperty("launcher_version")]
    public string LauncherVersion { get; set; } = string.Empty;
}
