/*
 * Maps an error body's JSON "msg" field to Message.
 */
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

public class CommonError {
    [JsonProperty("msg")]
    public string Message { get; set; }
}
