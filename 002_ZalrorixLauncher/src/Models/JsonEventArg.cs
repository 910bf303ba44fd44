/*
 * JSON shapes for a progress report on resource predownloading and for a request that carries a
 * single URL.
 */
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

public class PreDownloadResourceStatusEventArg
{
    [JsonProperty("status")]
    public string Status { get; set; }
    [JsonProperty("speed")]
    public int Speed { get; set; }
    [JsonProperty("current_size")]
    public long CurrentSize { get; set; }
    [JsonProperty("total_size")]
    public long TotalSize { get; set; }
    /// <summary>
    /// Null versions are left out of the serialized JSON rather than written as null, so only the
    /// versions that are set appear.
    /// </summary>
    [JsonProperty("assets_version",NullValueHandling = NullValueHandling.Ignore)]
    public int? AssetsVersion { get; set; }
    [JsonProperty("client_static_version",NullValueHandling = NullValueHandling.Ignore)]
    public int? ClientStaticVersion { get; set; }
    [JsonProperty("dll_version",NullValueHandling = NullValueHandling.Ignore)]
    public int? DllVersion { get; set; }
    
    [JsonProperty("raw_file_version",NullValueHandling = NullValueHandling.Ignore)]
    public int? RawFileVersion { get; set; }
}

public class UrlRequest
{
    [JsonProperty("url")] public string Url { get; set; }
}
