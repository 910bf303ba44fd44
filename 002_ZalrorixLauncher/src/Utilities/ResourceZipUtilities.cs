/*
 * Maps each resource type to its package folder name and builds the paths that use it. Downloads
 * go under DownloadDir/Resources/<package>, and markers share that folder. Extraction goes under
 * the install's Zalrorix_Data/StreamingAssets/<package>, and pre-downloads go under the game
 * path's PreDownload folder. Each folder getter creates its directory on every read, so callers
 * can write straight into the returned path. VersionFilePath creates nothing.
 */
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Utilities;

/// <summary>
/// Where resource zips are downloaded, marked, extracted and pre-downloaded. Folder getters create
/// their folder.
/// </summary>
public static class ResourceZipUtilities
{
    private static string StreamingAssetsDir =>
        Path.Combine(PathUtilities.InstallDir, "Zalrorix_Data", "StreamingAssets");

    public static string VersionFilePath => Path.Combine(StreamingAssetsDir, "version.txt");

    public static string PreDownloadRootDir =>
        CreateDirectory(Path.Combine(AppRuntime.Preference.LauncherSettings.GamePath, "PreDownload"));

    public static string GetPackageName(ZalrorixResourceType type)
    {
        // An enum value outside the four types throws instead of mapping to a folder.
        return type switch
        {
            ZalrorixResourceType.Assets => "assets",
            ZalrorixResourceType.ClientStatic => "client_static",
            ZalrorixResourceType.Dll => "dll",
            ZalrorixResourceType.RawFile => "raw_file",
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    public static string GetDownloadDirectory(ZalrorixResourceType type)
    {
        return CreateDirectory(Path.Combine(PathUtilities.DownloadDir, "Resources", GetPackageName(type)));
    }

    public static string GetMarkerDirectory(ZalrorixResourceType type)
    {
        return GetDownloadDirectory(type);
    }

    public static string GetUnzipDirectory(ZalrorixResourceType type)
    {
        return CreateDirectory(Path.Combine(StreamingAssetsDir, GetPackageName(type)));
    }

    /// <summary>
    /// The file name in the URL's path; throws InvalidDataException when there is none or it is no
    /// valid file name.
    /// </summary>
    public static string GetPreDownloadFileName(ZalrorixResourceZipInfo info)
    {
        // A relative or malformed URL is rejected before any path is taken from it.
        if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var url))
        {
            throw new InvalidDataException("Invalid pre-download resource URL.");
        }

        // For ".../pre/my%20pack.zip" the name is "my pack.zip"; a path ending in "/" gives an
        // empty name and throws. Unescaping comes after the name is cut, so an escaped "%2F" turns
        // into a "/" inside the name, which the invalid-character check rejects.
        var fileName = Uri.UnescapeDataString(Path.GetFileName(url.AbsolutePath));
        if (string.IsNullOrWhiteSpace(fileName)
            || fileName is "." or ".."
            || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidDataException("Pre-download resource URL has no valid file name: " + info.Url);
        }

        return fileName;
    }

    private static string CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
