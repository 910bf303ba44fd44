/*
 * Maps the upload reply's "file_names" list. It may be null, which the log-upload processor
 * handles with an empty fallback.
 */
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

public partial class UploadLmlogRes {
    [JsonProperty("file_names")]
    public List<string> FileNames { get; set; }
}
