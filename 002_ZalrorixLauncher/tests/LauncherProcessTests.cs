/*
 * Covers the single-instance channel, using two LauncherSingleInstance objects on a random
 * identifier so that runs cannot collide with each other or a real launcher. Also checks that
 * self-update fails, naming the updater executable, when it is missing.
 */
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tests;

public class LauncherProcessTests
{
    [Fact]
    public async Task SecondInstanceMessageReachesTheFirst()
    {
        var identifier = "Zalrorix.Launcher.Tests." + Guid.NewGuid().ToString("N");
        using var first = new LauncherSingleInstance(identifier);
        using var second = new LauncherSingleInstance(identifier);
        var received = new TaskCompletionSource<string>();

        first.StartListening(message => received.TrySetResult(message));
        await second.SendMessageAsync("show");

        Assert.True(first.IsFirstInstance);
        Assert.False(second.IsFirstInstance);
        // WaitAsync bounds the wait to 5 s, so a lost message fails the test instead of hanging
        // it.
        Assert.Equal("show", await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task SelfUpdateFailsWithoutAnUpdaterBesideTheLauncher()
    {
        var result = await SelfUpdateService.LaunchAsync("http://127.0.0.1/launcher.zip");

        Assert.Equal(SelfUpdateLaunchStatus.Failed, result.Status);
        Assert.Contains("Zalrorix.LauncherUpdater.exe", result.ErrorMessage);
    }
}
