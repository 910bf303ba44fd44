/*
 * Reply shape for the version query, holding the launcher version, environment, channel and build
 * id beside the installed game's build id, environment and version. The version processor fills it
 * and returns it.
 */
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

public class ZalrorixVersion {
    /// <summary>
    /// Serialized as "version", not "launcher_version", unlike the status event types.
    /// </summary>
    [JsonProperty("version")]
    public string LauncherVersion { get; set; }

    [JsonProperty("launcher_env")]
    public string LauncherEnv { get; set; }
    
    [JsonProperty("channel")]
    public string Channel { get; set; }
    
    /// <summary>
    /// 启动器补丁包的构建id
    /// </summary>
    [JsonProperty("build_id")]
    public string BuildId { get; set; }
    
    /// <summary>
    /// 游戏构建 ID。
    /// </summary>
    [JsonProperty("game_build_id")]
    public string GameBuildId { get; set; }

    /// <summary>
    /// 游戏环境
    /// </summary>
    [JsonProperty("game_env")]
    public string GameEnv { get; set; }
    
    /// <summary>
    /// 游戏版本
    /// </summary>
    [JsonProperty("game_version")]
    public string GameVersion { get; set; }
}
