/*
 * Exercises LauncherTaskMachine with TestState doubles that count their callbacks. The tests cover
 * a superseded state's late transition being dropped, a throwing start falling back to Default,
 * version-checked switches, and background states that run beside the current state but are never
 * recovered after a restart.
 */
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks.Core;

namespace Zalrorix.Launcher.Tests;

public class TaskMachineTests : LauncherTestEnvironment
{
    // Read when used: field initializers run before the base constructor makes the machine.
    private static LauncherTaskMachine machine => AppRuntime.TaskMachine;

    [Fact]
    public async Task StaleOperationsTransitionIsIgnored()
    {
        // Holds UpdatingGame's OnStart open until the machine has already moved to
        // GameDownloadPaused.
        var release = new TaskCompletionSource();
        bool? lateSwitch = null;
        machine.AddState(new TestState(TaskState.UpdatingGame, async _ =>
        {
            await release.Task;
            await machine.SwitchState(TaskState.GameDownloaded);
            lateSwitch = machine.CurrentState == TaskState.GameDownloaded;
        }));
        machine.AddState(new TestState(TaskState.GameDownloadPaused));

        // This switch is not awaited yet, so its OnStart is still parked on release when the pause
        // switch runs.
        var updating = machine.SwitchState(TaskState.UpdatingGame);
        await machine.SwitchState(TaskState.GameDownloadPaused);
        release.SetResult();
        await updating;

        // False rather than null shows the callback ran to its end, yet its switch from the
        // superseded state did not take effect.
        Assert.False(lateSwitch);
        Assert.Equal(TaskState.GameDownloadPaused, machine.CurrentState);
        // The persisted latest state must follow the accepted transition, not the stale one.
        Assert.Equal(TaskState.GameDownloadPaused, AppRuntime.Preference.StatusCache.LatestState);
    }

    [Fact]
    public async Task FailingStartFallsBackToDefault()
    {
        // An OnStart that throws synchronously checks that the failure is caught and the machine
        // resets to Default.
        machine.AddState(new TestState(TaskState.RepairingGame, _ => throw new InvalidOperationException("broken")));

        await machine.SwitchState(TaskState.RepairingGame);

        Assert.Equal(TaskState.Default, machine.CurrentState);
    }

    [Fact]
    public async Task TrySwitchStateRefusesAChangedVersion()
    {
        // The version is captured before the switch. The switch changes it, so a TrySwitchState
        // with this value must be refused and leave the state alone.
        var version = machine.StateVersion;
        await machine.SwitchState(TaskState.UpdatingResource);

        Assert.False(await machine.TrySwitchState(TaskState.ResourceDownloadPaused, version));
        Assert.True(await machine.TrySwitchState(TaskState.ResourceDownloadPaused, machine.StateVersion));
        Assert.Equal(TaskState.ResourceDownloadPaused, machine.CurrentState);
    }

    [Fact]
    public async Task BackgroundStatesAreKeptApartAndNeverRecovered()
    {
        var background = new TestState(TaskState.PreDownloadResourceStart);
        // The second argument registers the state as a background state.
        machine.AddState(background, true);
        await machine.SwitchState(TaskState.UpdatingGame);

        // The background state becomes active while CurrentState stays on the foreground
        // UpdatingGame.
        await machine.SwitchState(TaskState.PreDownloadResourceStart);
        Assert.Equal(TaskState.UpdatingGame, machine.CurrentState);
        Assert.True(machine.IsStateActive(TaskState.PreDownloadResourceStart));
        await machine.StopBackgroundState();
        Assert.False(machine.IsStateActive(TaskState.PreDownloadResourceStart));
        // Stopping calls OnStop exactly once.
        Assert.Equal(1, background.Stops);

        // This simulates a restart whose persisted state names a background state.
        AppRuntime.Preference.StatusCache.LatestState = TaskState.PreDownloadResourceStart;
        var restarted = new LauncherTaskMachine();
        restarted.AddState(background, true);
        // Recovery must not resume a background state: it lands on Default, never calls
        // OnInitAtStart, and overwrites the persisted state.
        await restarted.RecoverState();

        Assert.Equal(TaskState.Default, restarted.CurrentState);
        Assert.False(restarted.IsStateActive(TaskState.PreDownloadResourceStart));
        Assert.Equal(0, background.InitsAtStart);
        Assert.Equal(TaskState.Default, AppRuntime.Preference.StatusCache.LatestState);
    }

    /// <summary>
    /// A minimal state that counts OnInitAtStart and OnStop calls and runs an optional delegate on
    /// start.
    /// </summary>
    private sealed class TestState(TaskState state, Func<object?, Task>? onStart = null) : ILauncherTaskState
    {
        public TaskState State { get; } = state;

        public int InitsAtStart { get; private set; }

        public int Stops { get; private set; }

        public Task OnInitAtStart()
        {
            InitsAtStart++;
            return Task.CompletedTask;
        }

        public Task OnStart(object? argument)
        {
            // With no delegate supplied, the start completes at once.
            return onStart?.Invoke(argument) ?? Task.CompletedTask;
        }

        public Task OnStop()
        {
            Stops++;
            return Task.CompletedTask;
        }
    }
}
