/*
 * Tests the pre-downloader and the statuses reported for it against files served by TestServer,
 * starting from a two-zip list: assets version 2 with 5000 bytes and dll version 7 with 3000
 * bytes. Local files that pass the size and tail-hash check are reused. A staged downloader writes
 * nothing and deletes nothing until Commit. Without a running task, the status falls back to the
 * installed version or to "empty". The last test checks when two resource lists count as the same.
 */
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tests;

/// <summary>
/// The pre-download of the PreDownloadResourceStart state and the statuses reported for it.
/// </summary>
public class PreDownloadTests : LauncherTestEnvironment
{
    private static readonly byte[] Assets = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

    private static readonly byte[] Dll = Enumerable.Range(0, 3000).Select(i => (byte)(i * 3)).ToArray();

    private readonly ZalrorixResourceList list;

    public PreDownloadTests()
    {
        list = new ZalrorixResourceList
        {
            AssetsVersion = 2,
            DllVersion = 7,
            AssetsZip = [Serve("/pre/assets.zip", Assets)],
            DllZip = [Serve("/pre/dll.zip", Dll)]
        };
    }

    [Fact]
    public async Task ValidFilesAreReusedAndOthersDownloadedAgain()
    {
        var downloads = Path.Combine(ResourceZipUtilities.PreDownloadRootDir, list.VersionKey, "downloads");
        Directory.CreateDirectory(Path.Combine(downloads, "assets"));
        Directory.CreateDirectory(Path.Combine(downloads, "dll"));
        // assets.zip holds the real bytes and passes the check. dll.zip has the right length but
        // all zeros, so its tail hash fails and it must be fetched again.
        await File.WriteAllBytesAsync(Path.Combine(downloads, "assets", "assets.zip"), Assets);
        await File.WriteAllBytesAsync(Path.Combine(downloads, "dll", "dll.zip"), new byte[Dll.Length]);

        var downloader = new ZalrorixResourcePreDownloader();
        await downloader.Initialize(list);
        // Only the reused file counts toward the current size after Initialize: 5000 bytes.
        Assert.Equal(Assets.Length, downloader.CurrentSize);
        // An initialized downloader that has not started downloading reports "pause".
        Assert.Equal("pause", (await CurrentStatus(downloader)).Status);

        Exception? error = null;
        await downloader.Download(e => error = e);

        Assert.Null(error);
        // Only dll.zip was requested, possibly with several requests; the valid assets file caused
        // none.
        Assert.Equal(["/pre/dll.zip"], Server.Requests.Select(r => r.Path).Distinct());
        Assert.Equal(Dll, await File.ReadAllBytesAsync(Path.Combine(downloads, "dll", "dll.zip")));
        var status = await CurrentStatus(downloader);
        Assert.Equal(("ready", 2, 7), (status.Status, status.AssetsVersion, status.DllVersion));
        // The finished download leaves its list in the status cache under the same version key.
        Assert.Equal(list.VersionKey, AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList.ResourceCache.VersionKey);
    }

    [Fact]
    public async Task StagedInitializeSavesNothingUntilCommit()
    {
        var oldVersion = Directory.CreateDirectory(Path.Combine(ResourceZipUtilities.PreDownloadRootDir, "old"));
        // The "old" folder stands for an earlier version's pre-download that a commit should
        // clear.
        var downloader = ZalrorixResourcePreDownloader.CreateStaged();

        await downloader.Initialize(list);
        Assert.Null(AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList);
        // Before Commit, nothing is saved to the status cache and the old folder is untouched.
        Assert.True(oldVersion.Exists);

        downloader.Commit();
        Assert.NotNull(AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList);
        oldVersion.Refresh();
        // Commit saves the list and removes the other version's folder.
        Assert.False(oldVersion.Exists);
    }

    [Fact]
    public async Task WithoutATaskTheStatusIsInstalledOrEmpty()
    {
        ZalrorixResourceVersion? remembered = null;
        // The reconciler is built from getter and setter delegates; the remembered version is kept
        // in a local variable the test can observe.
        var reconciler = new PreDownloadResourceReconciler(
            () => null, _ => { },
            () => AppRuntime.Preference.InstalledResourceVersion, () => "prod",
            () => remembered, version => remembered = version);
        // With no version file yet, there is nothing installed, so the status is "empty".
        Assert.Equal("empty", (await CurrentStatus(null, reconciler.CreateInstalledStatus)).Status);

        var versionFile = ResourceZipUtilities.VersionFilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(versionFile)!);
        // The installed versions match the list's 2 and 7, which lets the request be remembered as
        // already installed.
        new ZalrorixResourceVersion { AppEnv = "prod", AssetsVersion = "2", ClientStaticVersion = "0", DllVersion = "7", RawFileVersion = "0" }
            .Save(versionFile);
        Assert.True(reconciler.TryRememberInstalledRequest(list));

        var status = await CurrentStatus(null, reconciler.CreateInstalledStatus);
        Assert.Equal(("installed", 2, 7), (status.Status, status.AssetsVersion, status.DllVersion));
    }

    [Fact]
    public void ListsThatDifferOnlyInOrderAreEquivalent()
    {
        var reordered = new ZalrorixResourceList
        {
            AssetsVersion = 2,
            DllVersion = 7,
            AssetsZip = [.. list.AssetsZip, list.AssetsZip[0]],
            DllZip = list.DllZip
        };
        Assert.True(ZalrorixResourceListIdentity.AreEquivalent(list, reordered));

        // The same URL and size with a different hash is a different list.
        reordered.DllZip = [new ZalrorixResourceZipInfo { Url = list.DllZip[0].Url, Size = Dll.Length, Hash = "other" }];
        Assert.False(ZalrorixResourceListIdentity.AreEquivalent(list, reordered));

        reordered.DllZip = [new ZalrorixResourceZipInfo { Url = Server.Prefix, Size = Dll.Length, Hash = list.DllZip[0].Hash }];
        // A URL whose path has no file name makes a list not equivalent even to itself.
        Assert.False(ZalrorixResourceListIdentity.AreEquivalent(reordered, reordered));
    }

    private static Task<PreDownloadResourceStatusEventArg> CurrentStatus(
        ZalrorixResourcePreDownloader? downloader,
        Func<PreDownloadResourceStatusEventArg?>? installedStatusLoader = null)
    {
        // Each call gets a fresh downloader factory. The installed-status loader defaults to one
        // that finds nothing.
        return PreDownloadResourceStatusReporter.CreateCurrentStatusAsync(
            downloader, () => new ZalrorixResourcePreDownloader(), installedStatusLoader ?? (() => null));
    }
}
