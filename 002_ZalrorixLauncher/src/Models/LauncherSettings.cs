/*
 * Launcher preferences mapped to snake_case JSON keys. Extracting while downloading defaults to
 * on, with at most two pending extraction tasks. Numeric and boolean fields missing from the JSON
 * default to 0 or false, and strings to null.
 */
using Zalrorix.Launcher.Logger;
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

/// <summary>
/// 启动器专属设置。
/// </summary>
public class LauncherSettings {
    [JsonProperty("language")]
    public string Language { get; set; }

    /// <summary>
    /// Defaults to false when the key is absent.
    /// </summary>
    [JsonProperty("auto_start")]
    public bool AutoStart { get; set; }

    /// <summary>
    /// 关闭后派遣方式
    /// </summary>
    [JsonProperty("close_action")]
    public int CloseAction { get; set; }

    /// <summary>
    /// 边下边解总开关。
    /// </summary>
    [JsonProperty("extract_while_downloading")]
    public bool ExtractWhileDownloading { get; set; } = true;

    /// <summary>
    /// 边下边解模式下最多同时允许的“解压后台任务”数量。
    /// </summary>
    [JsonProperty("max_pending_extractions")]
    public int MaxPendingExtractions { get; set; } = 2;

    /// <summary>
    /// 限速 MB/s
    /// </summary>
    [JsonProperty("speed_limit")]
    public int SpeedLimit { get; set; }

    /// <summary>
    /// Has no initialiser, so it stays null until a value is loaded or assigned.
    /// </summary>
    [JsonProperty("game_path")]
    public string GamePath { get; set; }
}
