/*
 * Maps JSON "url" and "version" fields for game initialisation data.
 */
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

public class GameInit {
    [JsonProperty("url")]
    public string Url { get; set; }
    [JsonProperty("version")]
    public string Version { get; set; }
}
