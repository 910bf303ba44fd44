/*
 * Partial class holding the JSON reply fields of the log upload call: success flag, message and
 * file paths.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

public partial class UploadLmlogRes
{
    [JsonProperty("success")]
    public bool Success { get; set; }
    [JsonProperty("message")]
    public string Message { get; set; }
    [JsonProperty("file_paths")]
    public List<string> FilePaths { get; set; }
}
