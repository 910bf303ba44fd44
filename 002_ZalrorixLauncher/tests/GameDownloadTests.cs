using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tests;

public class GameDownloadTests : LauncherTestEnvironment
{
    private static readonly byte[] Package = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();

    [Fact]
    public async Task PartialPackageIsResumedWithARangeRequest()
    {
        using var server = new TestServer();
        server.Files["/game.zip"] = Package;
        AppRuntime.Preference.StatusCache.DownloadingGameVersion = "1.2.0";
        var path = PathUtilities.DownloadPath;
        await File.WriteAllBytesAsync(path, Package[..1000]);

        var downloader = new ZalrorixDownloader();
        downloader.Build(path, server.Prefix + "game.zip", (_, _) => { });
        Exception? error = null;
        await downloader.Start(e => error = e);

        Assert.Null(error);
        Assert.Equal(Package, await File.ReadAllBytesAsync(path));
        Assert.Contains("bytes=1000-", server.Ranges);
        Assert.False(downloader.IsPaused);
    }
}
