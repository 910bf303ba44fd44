/*
 * Models game resource versions and downloads. ZalrorixResourceVersion loads and saves an
 * encrypted "Key=value" file with one line per resource type. ZalrorixResourceList is the JSON
 * listing of per-type version numbers and zip packages. ZalrorixResourceCache wraps such a list
 * and tracks download progress from finished zips, the zip in progress and a partial size.
 * ZalrorixResourceZipInfo derives each zip's file and marker names from its hash and size.
 */
using System.IO;
using ACT;
using Zalrorix.Launcher.APIs;
using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Utilities;
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

public class ZalrorixResourceVersion {
    public string AppEnv { get; set; } = string.Empty;

    public string AssetsVersion { get; set; } = string.Empty;

    public string ClientStaticVersion { get; set; } = string.Empty;

    public string DllVersion { get; set; } = string.Empty;

    public string RawFileVersion { get; set; } = string.Empty;

    private ILogger Logger { get; } = AppRuntime.CreateLogger<ZalrorixResourceVersion>();

    /// <summary>
    /// True only when all four resource versions are non-blank; AppEnv is not checked.
    /// </summary>
    public bool HasVersion => !(string.IsNullOrWhiteSpace(AssetsVersion)
        || string.IsNullOrWhiteSpace(ClientStaticVersion)
        || string.IsNullOrWhiteSpace(RawFileVersion)
        || string.IsNullOrWhiteSpace(DllVersion));


    public void Read(string path) {
        if (!File.Exists(path)) {
            return;
        }

        try {
            ReadOnlySpan<string> versions = AotCrypto.ReadDecrypted(path).Split("\n");
            foreach (string s in versions) {
                string[] vs = s.Split('=');
                // A line must split into exactly two parts, so a value containing '=' or an empty
                // line is logged and skipped.
                if (vs.Length != 2) {
                    Logger.LogError($"Cannot parse version.txt line \"{s}\" at \"{path}\"");
                    continue;
                }

                string key = vs[0];
                string value = vs[1];
                // Keys are matched against property names, while Save writes literal names.
                // Renaming a property breaks reading files written by Save.
                switch (key) {
                    case nameof(AppEnv): {
                        AppEnv = value;
                        continue;
                    }

                    case nameof(AssetsVersion): {
                        AssetsVersion = value;
                        continue;
                    }

                    case nameof(ClientStaticVersion): {
                        ClientStaticVersion = value;
                        continue;
                    }

                    case nameof(DllVersion): {
                        DllVersion = value;
                        continue;
                    }

                    case nameof(RawFileVersion): {
                        RawFileVersion = value;
                        break;
                    }
                }
            }
        }
        catch (Exception ex) {
            // Read or decryption errors are logged and swallowed, keeping any values assigned
            // before the failure.
            Logger.LogError("Cannot read version file at \"" + path + "\". " + ex.Message);
        }
    }

    public void Save(string path) {
        // No trailing newline, so Read sees no empty final line that would fail its two-part
        // check.
        string content = $"AppEnv={AppEnv}\n" +
                         $"AssetsVersion={AssetsVersion}\n" +
                         $"ClientStaticVersion={ClientStaticVersion}\n" +
                         $"RawFileVersion={RawFileVersion}\n" +
                         $"DllVersion={DllVersion}";
        AotCrypto.WriteEncrypted(path, content);
    }
}

public class ZalrorixResourceCache {
    public ZalrorixResourceList ResourceCache { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public long TotalSize {
        // Sums Size over all four zip lists. ResourceCache must be set first; the parameterless
        // constructor leaves it null.
        get
            => ResourceCache.DllZip.Sum(p => p.Size) +
               ResourceCache.AssetsZip.Sum(p => p.Size) +
               ResourceCache.ClientStaticZip.Sum(p => p.Size) +
               ResourceCache.RawFileZip.Sum(p => p.Size);
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public long DownloadedSize {
        // Adds finished zip sizes to the progress of the current zip. That progress is the file's
        // length on disk when it exists, otherwise CurrentDownloadSize. For example, finished zips
        // of 100 and 200 bytes plus a 50-byte partial file give 350.
        get {
            long done = DownloadedZip.Sum(d => d.Size);

            if (CurrentZip != null) {
                FileInfo finfo = new FileInfo(CurrentZip.DownloadPath);
                if (finfo.Exists) {
                    done += finfo.Length;
                }
                else {
                    // The float is truncated by the cast, so 1536.7 counts as 1536.
                    done += (long)CurrentDownloadSize;
                }
            }

            return done;
        }
    }

    public ZalrorixResourceZipInfo CurrentZip { get; set; }
    public List<ZalrorixResourceZipInfo> DownloadedZip { get; set; } = [];
    public float CurrentDownloadSize { get; set; }

    /// <summary>
    /// No duplicate check: recording the same zip twice counts its size twice in DownloadedSize.
    /// </summary>
    public void RecordZip(ZalrorixResourceZipInfo info) {
        DownloadedZip.Add(info);
    }

    public ZalrorixResourceCache(ZalrorixResourceList cache) {
        ResourceCache = cache;
    }

    public ZalrorixResourceCache() {
    }
}

public class ZalrorixResourceList {
    [JsonProperty("assets_version")] public int AssetsVersion { get; set; }

    [JsonProperty("client_static_version")]
    public int ClientStaticVersion { get; set; }

    [JsonProperty("dll_version")] public int DllVersion { get; set; }

    [JsonProperty("raw_file_version")] public int RawFileVersion { get; set; }

    [JsonProperty("tp")] public string Type { get; set; }

    [JsonIgnore]
    public string VersionKey => $"a{AssetsVersion}_cs{ClientStaticVersion}_d{DllVersion}_r{RawFileVersion}";

    [JsonProperty("dll_zip")] public List<ZalrorixResourceZipInfo> DllZip { get; set; } = [];

    [JsonProperty("client_static_zip")]
    public List<ZalrorixResourceZipInfo> ClientStaticZip { get; set; } = [];

    [JsonProperty("assets_zip")] public List<ZalrorixResourceZipInfo> AssetsZip { get; set; } = [];

    [JsonProperty("raw_file_zip")] public List<ZalrorixResourceZipInfo> RawFileZip { get; set; } = [];
}

public class ZalrorixResourceZipInfo {
    [JsonProperty("size")] public long Size { get; set; }

    [JsonProperty("url")] public string Url { get; set; }

    [JsonProperty("hash")] public string Hash { get; set; }

    [JsonProperty("tag")] public string Tag { get; set; }
    
    [JsonProperty("download_path")] public string DownloadPath { get; set; } = null!;

    public string GetFileName() {
        // For hash "abc" and size 1024, this gives "abc_1024.zip". The marker shares the stem with
        // a ".marker" extension.
        return $"{Hash}_{Size}.zip";
    }

    public string GetMarkerName() {
        return $"{Hash}_{Size}.marker";
    }
}
