using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

/// <summary>
/// 游戏保存路径信息。
/// </summary>
public class GamePathInfo {
    /// <summary>
    /// 下载保存位置。
    /// </summary>
    [JsonProperty("path")]
    public string Path { get; set; }
    
    /// <summary>
    /// 磁盘可用空间 B
    /// </summary>
    [JsonProperty("available_space")]
    public long AvailableSpace { get; set; }
    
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
