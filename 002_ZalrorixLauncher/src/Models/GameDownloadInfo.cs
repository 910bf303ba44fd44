/*
 * Maps a download descriptor's JSON "url" and "version" fields.
 */
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

public class GameDownloadInfo {
    [JsonProperty("url")]
    public string Url { get; set; }

    [JsonProperty("version")]
    public string Version { get; set; }
}
