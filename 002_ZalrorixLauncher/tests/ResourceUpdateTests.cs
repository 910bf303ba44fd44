/*
 * Runs the resource update over the status cache's list: Load, Download, Unzip and WriteVersion,
 * with files served by TestServer. The success case checks the extracted files and the saved
 * versions, both with and without extracting during the download. The failure cases expect
 * DownloadError when a declared size is wrong, when an archive is broken, or when an earlier zip's
 * marker cannot be written while a later zip succeeds. The last test checks that the unzipper
 * refuses an entry that would land outside its destination.
 */
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tests;

/// <summary>
/// The resource update of UpdatingResourcesState: Load, Download, Unzip and WriteVersion of a
/// ZalrorixResourceDownloader over the cached resource list.
/// </summary>
public class ResourceUpdateTests : LauncherTestEnvironment
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ZipsAreDownloadedExtractedAndTheVersionWritten(bool extractWhileDownloading)
    {
        AppRuntime.Preference.LauncherSettings.ExtractWhileDownloading = extractWhileDownloading;
        var list = new ZalrorixResourceList
        {
            AssetsVersion = 3,
            ClientStaticVersion = 4,
            DllVersion = 5,
            RawFileVersion = 6,
            AssetsZip = [Serve("/a1.zip", CreateZip("ui/a.txt")), Serve("/a2.zip", CreateZip("ui/b.txt"))],
            DllZip = [Serve("/d.zip", CreateZip("game.dll"))]
        };
        // Load takes no list, so the list is placed in the status cache for the downloader to
        // read.
        AppRuntime.Preference.StatusCache.LatestResourceList = new ZalrorixResourceCache(list);

        var downloader = new ZalrorixResourceDownloader();
        float zipProgress = 0;
        // The second callback gets extraction progress, which must end at 100.
        downloader.Load(_ => { }, progress => zipProgress = progress);
        Exception? error = null;
        await downloader.Download(e => error = e);
        await downloader.Unzip(e => error = e);
        // WriteVersion runs after Unzip, saving 3, 4, 5 and 6 as strings into the installed
        // version.
        downloader.WriteVersion();

        Assert.Null(error);
        Assert.True(downloader.Finished);
        Assert.Equal(100, zipProgress);
        var assets = ResourceZipUtilities.GetUnzipDirectory(ZalrorixResourceType.Assets);
        Assert.Equal("content of ui/b.txt", await File.ReadAllTextAsync(Path.Combine(assets, "ui", "b.txt")));
        Assert.True(File.Exists(Path.Combine(ResourceZipUtilities.GetUnzipDirectory(ZalrorixResourceType.Dll), "game.dll")));
        var version = AppRuntime.Preference.InstalledResourceVersion;
        Assert.Equal(("3", "4", "5", "6"), (version.AssetsVersion, version.ClientStaticVersion, version.DllVersion, version.RawFileVersion));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(0)]
    public async Task WrongSizeOrBrokenArchiveSetsDownloadError(int extraDeclaredBytes)
    {
        var broken = new byte[500];
        var info = Serve("/bad.zip", broken);
        info.Size += extraDeclaredBytes;
        AppRuntime.Preference.StatusCache.LatestResourceList =
            new ZalrorixResourceCache(new ZalrorixResourceList { RawFileZip = [info] });

        var downloader = new ZalrorixResourceDownloader();
        downloader.Load(_ => { }, _ => { });
        Exception? error = null;
        await downloader.Download(e => error = e);

        Assert.True(downloader.DownloadError);
        Assert.IsType<IOException>(error);
    }

    [Fact]
    public async Task AnEarlierFailedExtractionIsNotHiddenByALaterOne()
    {
        AppRuntime.Preference.LauncherSettings.ExtractWhileDownloading = true;
        var first = Serve("/a1.zip", CreateZip("ui/a.txt"));
        AppRuntime.Preference.StatusCache.LatestResourceList = new ZalrorixResourceCache(
            new ZalrorixResourceList { AssetsZip = [first, Serve("/a2.zip", CreateZip("ui/b.txt"))] });
        // A folder where the first zip's marker belongs makes writing that marker fail.
        Directory.CreateDirectory(Path.Combine(
            ResourceZipUtilities.GetMarkerDirectory(ZalrorixResourceType.Assets), first.GetMarkerName()));

        var downloader = new ZalrorixResourceDownloader();
        downloader.Load(_ => { }, _ => { });
        Exception? error = null;
        await downloader.Download(e => error = e);
        await downloader.Unzip(e => error = e);

        Assert.True(downloader.DownloadError);
        // The second zip extracts normally, yet DownloadError stays set and an error was reported.
        Assert.NotNull(error);
    }

    [Fact]
    public async Task UnzipperRefusesAnEntryOutsideTheDestination()
    {
        var zipPath = Path.Combine(Root, "evil.zip");
        // The second entry's "../" would write beside the destination rather than inside it.
        await File.WriteAllBytesAsync(zipPath, CreateZip("ok.txt", "../escape.txt"));
        var destination = Path.Combine(Root, "out");
        Exception? error = null;

        await new ZalrorixUnzipper().Unzip(zipPath, destination, _ => { }, e => error = e);

        Assert.IsType<InvalidDataException>(error);
        // The destination does not even exist, so "ok.txt" was not written either: the escaping
        // entry is refused before anything is extracted.
        Assert.False(Directory.Exists(destination));
        Assert.False(File.Exists(Path.Combine(Root, "escape.txt")));
    }
}
