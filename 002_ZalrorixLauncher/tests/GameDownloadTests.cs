/*
 * Exercises the game package download against the local TestServer, which serves a 300,000-byte
 * package. Each test builds its own downloader on PathUtilities.DownloadPath. The tests check
 * resume, restart, the free-space refusal and cancellation through the updating state, and how
 * disk-space errors are recognised.
 */
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tests;

/// <summary>
/// The game package download of UpdatingGamingState: a ZalrorixDownloader built on DownloadPath.
/// </summary>
public class GameDownloadTests : LauncherTestEnvironment
{
    /// <summary>
    /// Varying bytes, so a file that begins with zeros cannot pass as the real package.
    /// </summary>
    private static readonly byte[] Package = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>
    /// xUnit constructs the class per test, so each test gets a new downloader and a clear error.
    /// </summary>
    private readonly ZalrorixDownloader downloader = new();

    private Exception? error;

    public GameDownloadTests()
    {
        Server.Files["/game.zip"] = Package;
        AppRuntime.Preference.StatusCache.DownloadingGameVersion = "1.2.0";
        downloader.Build(PathUtilities.DownloadPath, Server.Prefix + "game.zip", (_, _) => { });
    }

    [Fact]
    public async Task PartialPackageIsResumedWithARangeRequest()
    {
        // With 1000 bytes already on disk, the downloader must ask for "bytes=1000-". The server
        // answers with 206 from that offset, and the joined file must equal the whole package.
        await File.WriteAllBytesAsync(PathUtilities.DownloadPath, Package[..1000]);

        await downloader.Start(e => error = e);

        Assert.Null(error);
        Assert.Equal(Package, await File.ReadAllBytesAsync(PathUtilities.DownloadPath));
        Assert.Contains(("/game.zip", "bytes=1000-"), Server.Requests);
        Assert.False(downloader.IsPaused);
    }

    [Fact]
    public async Task ServerIgnoringTheRangeMakesItStartOver()
    {
        Server.IgnoreRange = true;
        // The zero prefix differs from the package's start, so only a full rewrite, not an append
        // to the old bytes, makes the file match.
        await File.WriteAllBytesAsync(PathUtilities.DownloadPath, new byte[1000]);

        await downloader.Start(e => error = e);

        Assert.Null(error);
        Assert.Equal(Package, await File.ReadAllBytesAsync(PathUtilities.DownloadPath));
    }

    [Fact]
    public async Task TooLittleFreeSpaceStopsWithoutRetry()
    {
        // A provider that always reports 10 bytes free is far below the 300,000 bytes needed.
        downloader.FreeSpaceProvider = _ => 10;

        await downloader.Start(e => error = e);

        var spaceError = Assert.IsType<InsufficientDiskSpaceException>(error);
        // With nothing on disk, the required space is the full package length.
        Assert.Equal(Package.Length, spaceError.RequiredSpace);
        // Only the size request reached the Server.
        Assert.Single(Server.Requests);
    }

    [Fact]
    public async Task LeavingTheUpdatingStateStopsItsDownload()
    {
        // A 3 MiB file and a SpeedLimit of 1 keep the transfer running long enough to be stopped
        // part way through.
        Server.Files["/game.zip"] = new byte[3 * 1024 * 1024];
        AppRuntime.Preference.LauncherSettings.SpeedLimit = 1;
        // OnStop is given no downloader, so it can reach this one only through AppRuntime.
        AppRuntime.GameDownloader = downloader;

        var running = downloader.Start(e => error = e);
        // Waits up to 5 s for the file to appear, so the stop lands after writing began; a timeout
        // here does not fail the test by itself.
        SpinWait.SpinUntil(() => File.Exists(PathUtilities.DownloadPath), 5000);
        // What the machine calls when game_init restarts the download or another state follows.
        await new UpdatingGamingState(TaskState.UpdatingGame).OnStop();
        await running;

        Assert.True(downloader.IsPaused);
        Assert.IsAssignableFrom<OperationCanceledException>(error);
        Assert.True(new FileInfo(PathUtilities.DownloadPath).Length < 3 * 1024 * 1024);
    }

    [Fact]
    public void DiskSpaceErrorsAreFoundInsideOtherExceptions()
    {
        var spaceError = new InsufficientDiskSpaceException(10, 1, "D:\\");
        var diskFull = new IOException("disk full", unchecked((int)0x80070070));

        // Recognition looks through InnerException chains and AggregateException members. A plain
        // IOException and null are not disk-space errors.
        Assert.True(InsufficientDiskSpaceException.IsDiskSpaceError(spaceError));
        Assert.True(InsufficientDiskSpaceException.IsDiskSpaceError(diskFull));
        Assert.True(InsufficientDiskSpaceException.IsDiskSpaceError(new InvalidOperationException("outer", diskFull)));
        Assert.True(InsufficientDiskSpaceException.IsDiskSpaceError(new AggregateException(new IOException(), spaceError)));
        Assert.False(InsufficientDiskSpaceException.IsDiskSpaceError(new IOException("other")));
        Assert.False(InsufficientDiskSpaceException.IsDiskSpaceError(null));
    }
}
