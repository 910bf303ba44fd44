/*
 * Maps file entries of a path and an MD5 string. ZalrorixFileTable is a plain list of them, used
 * to deserialize JSON arrays.
 */
using Zalrorix.Launcher.APIs;
using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Utilities;
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

public class ZalrorixFileInfo {
    [JsonProperty("path")]
    public string Path { get; set; }

    [JsonProperty("md5")]
    public string Md5 { get; set; }
}

public class ZalrorixFileTable : List<ZalrorixFileInfo>;
