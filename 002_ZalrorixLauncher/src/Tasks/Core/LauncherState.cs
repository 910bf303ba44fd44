/*
 * Runs the launcher's task states as a state machine with one foreground slot and one optional
 * background slot. Register finds classes marked with the LauncherState attribute and instantiates
 * them, RecoverState restores the last cached foreground state at launch, and SwitchState,
 * RestartStateAsync, TrySwitchState and StopBackgroundState drive transitions. Each slot's
 * transitions are serialized by its own semaphore, while the new state's OnStart runs after that
 * semaphore is released. An operation id kept in an AsyncLocal marks which state run a call comes
 * from, so calls from a state that has since been replaced are ignored. A version counter lets
 * callers make a foreground transition conditional on nothing having changed.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Tasks.Core;

/// <summary>
/// Marks a class for Register: State is the key it is stored under, and IsBackground places it in
/// the background slot instead of the foreground one.
/// </summary>
public class LauncherState(TaskState state, bool isBackground = false) : Attribute
{
    public TaskState State { get; set; } = state;

    public bool IsBackground { get; } = isBackground;
}

public class LauncherTaskMachine
{
    private Dictionary<TaskState, ILauncherTaskState> States { get; } = [];
    /// <summary>
    /// States registered as background; membership decides which slot a transition, a stop or
    /// IsStateActive works on.
    /// </summary>
    private readonly HashSet<TaskState> BackgroundStates = [];
    /// <summary>
    /// TransitionGate serializes foreground transitions and BackgroundTransitionGate serializes
    /// background ones; when both are held, the foreground gate is taken first.
    /// </summary>
    private readonly SemaphoreSlim TransitionGate = new(1, 1);
    private readonly SemaphoreSlim BackgroundTransitionGate = new(1, 1);
    /// <summary>
    /// Id of the operation whose state code is running along the current async flow; null means the
    /// call came from outside any state's start or init code.
    /// </summary>
    private readonly AsyncLocal<long?> OperationScope = new();
    private readonly AsyncLocal<long?> BackgroundOperationScope = new();
    /// <summary>
    /// Issues ids for both slots starting at 1, so 0 in the active fields never matches a real
    /// operation and marks a slot that is mid-transition or idle.
    /// </summary>
    private long nextOperationId;
    private long activeOperationId;
    private long activeBackgroundOperationId;
    /// <summary>
    /// Incremented on every foreground state change and on recovery; TrySwitchState compares
    /// against it.
    /// </summary>
    private long stateVersion;
    public TaskState CurrentState { get; private set; }
    internal TaskState? CurrentBackgroundState { get; private set; }
    private ILogger Logger { get; }
    internal long StateVersion => Interlocked.Read(ref stateVersion);

    public LauncherTaskMachine(ILogger? logger = null)
    {
        Logger = logger ??
                 AppRuntime.LoggerManager?.CreateLogger<LauncherTaskMachine>() ??
                 new NullLogger();
    }

    public void AddState(ILauncherTaskState state, bool isBackground = false)
    {
        // A duplicate key is logged and the new instance is dropped, so the first registration and
        // its slot stay unchanged.
        if (!States.TryAdd(state.State, state))
        {
            Logger.LogError($"State \"{state.State}\" already exists!");
            return;
        }

        if (isBackground)
        {
            BackgroundStates.Add(state.State);
        }
    }

    internal bool IsStateActive(TaskState state)
    {
        // A background state counts as active only while it occupies the background slot, and a
        // foreground state only while it is CurrentState.
        return BackgroundStates.Contains(state) ? CurrentBackgroundState == state : CurrentState == state;
    }

    public async Task SwitchState(TaskState state, object? argument = null)
    {
        await SwitchStateInternal(state, argument, false);
    }

    public async Task RestartStateAsync(TaskState state, object? argument = null)
    {
        await SwitchStateInternal(state, argument, true);
    }

    internal async Task StopBackgroundState()
    {
        await StopBackgroundStateInternal();
    }

    /// <summary>
    /// Switches only if StateVersion still equals a value the caller read earlier. It returns false
    /// if the state changed meanwhile, is already current, or the caller's operation is stale.
    /// </summary>
    internal async Task<bool> TrySwitchState(TaskState state, long expectedStateVersion, object? argument = null)
    {
        return await SwitchStateInternal(state, argument, false, expectedStateVersion);
    }

    public void Register()
    {
        var assembly = typeof(LauncherTaskMachine).Assembly;
        // Scans every type in this assembly. Each marked type needs a constructor taking a
        // TaskState, and only instances deriving from BaseState are added.
        var types = assembly.GetTypes();
        foreach (var type in types)
        {
            var attr = type.GetCustomAttribute<LauncherState>();
            if (attr is null)
            {
                continue;
            }

            // A key that is already present ends the whole scan, so marked types later in the list
            // are not registered.
            if (States.ContainsKey(attr.State))
            {
                Logger.LogError($"State container \"{attr.State}\" already exists");
                return;
            }

            if (Activator.CreateInstance(type, attr.State) is BaseState state)
            {
                Logger.LogInfo($"State container \"{attr.State}\" created");
                AddState(state, attr.IsBackground);
            }
        }
    }

    public async Task RecoverState()
    {
        // Without preferences, the machine recovers to Default.
        var recoveredState = AppRuntime.Preference?.StatusCache.LatestState ?? TaskState.Default;
        // Background states are never resumed at start; the foreground state becomes Playing
        // if a game process is alive, else Default.
        CurrentState = BackgroundStates.Contains(recoveredState)
            ? GetForegroundRecoveryState()
            : recoveredState;

        CurrentBackgroundState = null;
        // Recovery counts as a state change, which invalidates any version captured before it.
        Interlocked.Increment(ref stateVersion);
        if (AppRuntime.Preference is { } preference && CurrentState != recoveredState)
        {
            preference.StatusCache.LatestState = CurrentState;
            Logger.LogInfo($"Legacy background state \"{recoveredState}\" was migrated to foreground state \"{CurrentState}\".");
        }
        Logger.LogInfo($"State \"{CurrentState}\" recovered.");
        if (States.TryGetValue(CurrentState, out var state))
        {
            // OnInitAtStart runs under a fresh operation id, so switches it requests count as
            // internal transitions of the recovered state.
            var operationId = Interlocked.Increment(ref nextOperationId);
            Interlocked.Exchange(ref activeOperationId, operationId);
            await RunInOperationScope(operationId, state.OnInitAtStart);
        }
        else
        {
            Logger.LogWarning($"State \"{CurrentState}\" does not exist! Use empty state instead.");
        }
    }

    private TaskState GetForegroundRecoveryState()
    {
        Process[]? gameProcesses = null;
        try
        {
            // Any process with this name that has not exited counts as a running game; a lookup
            // failure falls back to Default.
            gameProcesses = Process.GetProcessesByName("Zalrorix");
            return gameProcesses.Any(process => !process.HasExited)
                ? TaskState.Playing
                : TaskState.Default;
        }
        catch (Exception e)
        {
            Logger.LogWarning("Cannot detect a running game while recovering launcher state: " + e.Message);
            return TaskState.Default;
        }
        finally
        {
            // Process objects hold OS handles, so each returned one is disposed whatever the
            // outcome.
            if (gameProcesses is not null)
            {
                foreach (var process in gameProcesses)
                {
                    process.Dispose();
                }
            }
        }
    }

    private async Task<bool> SwitchStateInternal(TaskState state, object? argument, bool force, long? expectedStateVersion = null)
    {
        if (BackgroundStates.Contains(state))
        {
            return await SwitchBackgroundStateInternal(state, argument, force, expectedStateVersion);
        }

        // A non-null id means the request comes from inside a running state's start or init code
        // rather than from an outside caller.
        var callerOperationId = OperationScope.Value;
        var isInternalTransition = callerOperationId is not null;
        if (IsStaleOperation(callerOperationId))
        {
            Logger.LogWarning($"State transition from stale operation \"{callerOperationId}\" to \"{state}\" was ignored.");
            return false;
        }

        await TransitionGate.WaitAsync();
        long operationId;
        ILauncherTaskState? newState;
        try
        {
            // Checked again after the wait, because another transition may have replaced the
            // caller's operation while this one was queued.
            if (IsStaleOperation(callerOperationId))
            {
                Logger.LogWarning($"State transition from stale operation \"{callerOperationId}\" to \"{state}\" was ignored.");
                return false;
            }
            if (expectedStateVersion is not null && StateVersion != expectedStateVersion.Value)
            {
                Logger.LogInfo($"Conditional state transition to \"{state}\" was ignored because the state changed.");
                return false;
            }
            Logger.LogInfo($"State transition requested: \"{CurrentState}\" --> \"{state}\". Force: {force}.");
            if (CurrentState == state && !force)
            {
                Logger.LogWarning("Same state is already running. Ignore switching.");
                return false;
            }

            // Zeroing the active id first makes every in-flight call from the outgoing state stale
            // before its stop method runs.
            Interlocked.Exchange(ref activeOperationId, 0);
            // When the current state itself asks for the switch, its OnStop is skipped. An outside
            // request stops it first, and a stop failure is logged without blocking the switch.
            if (isInternalTransition)
            {
                Logger.LogDebug($"State \"{CurrentState}\" requested an internal transition.");
            }
            else if (States.TryGetValue(CurrentState, out var oldState))
            {
                try
                {
                    await oldState.OnStop();
                }
                catch (Exception e)
                {
                    Logger.LogError($"Cannot stop state \"{CurrentState}\": {e.Message}");
                }
            }
            else
            {
                Logger.LogWarning($"State \"{CurrentState}\" does not exist. Use empty state instead.");
            }

            CurrentState = state;
            Interlocked.Increment(ref stateVersion);

            // The new state is cached for RecoverState even when no object is registered for it.
            if (AppRuntime.Preference is { } preference)
            {
                preference.StatusCache.LatestState = state;
            }

            // An unregistered state still becomes CurrentState and returns true, but nothing is
            // started and no operation becomes active.
            if (!States.TryGetValue(state, out newState))
            {
                Logger.LogWarning($"State \"{state}\" does not exist. Use empty state instead.");
                return true;
            }

            operationId = Interlocked.Increment(ref nextOperationId);
            Interlocked.Exchange(ref activeOperationId, operationId);
        }
        finally
        {
            TransitionGate.Release();
        }

        // Run outside the transition lock: start methods intentionally await follow-up transitions.
        try
        {
            // Example: state A, running as operation 5, calls SwitchState(B) from its OnStart. The
            // call is internal, so A's OnStop is skipped and B becomes operation 6. When control
            // returns to A, operation 5 is stale, so A's later requests are ignored.
            await RunInOperationScope(operationId, () => newState.OnStart(argument));
        }
        catch (Exception e)
        {
            Logger.LogError($"Cannot start state \"{state}\": {e.Message}");
            // A failed start falls back to Default only if no newer transition has replaced it.
            // Running the fallback in the failed operation's scope makes it internal, so the
            // failed state's OnStop is not called.
            if (!IsStaleOperation(operationId))
            {
                await RunInOperationScope(operationId, () => SwitchState(TaskState.Default));
            }
        }

        // If OnStart already switched elsewhere, this operation is stale and the start is not
        // reported.
        if (!IsStaleOperation(operationId))
        {
            Logger.LogInfo($"State \"{state}\" is started.");
        }

        return true;
    }

    private async Task<bool> SwitchBackgroundStateInternal(TaskState state, object? argument, bool force, long? expectedStateVersion)
    {
        var callerOperationId = BackgroundOperationScope.Value;
        var isInternalTransition = callerOperationId is not null;
        if (IsStaleBackgroundOperation(callerOperationId))
        {
            Logger.LogWarning($"Background state transition from stale operation \"{callerOperationId}\" to \"{state}\" was ignored.");
            return false;
        }

        // A conditional background switch also holds the foreground gate, so the foreground
        // version cannot change between the check and the switch.
        var lockForegroundState = expectedStateVersion is not null;
        if (lockForegroundState)
        {
            await TransitionGate.WaitAsync();
        }

        long operationId;
        ILauncherTaskState? backgroundState;
        try
        {
            await BackgroundTransitionGate.WaitAsync();
            try
            {
                if (IsStaleBackgroundOperation(callerOperationId))
                {
                    Logger.LogWarning($"Background state transition from stale operation \"{callerOperationId}\" to \"{state}\" was ignored.");
                    return false;
                }
                if (expectedStateVersion is not null && StateVersion != expectedStateVersion.Value)
                {
                    Logger.LogInfo($"Conditional background state transition to \"{state}\" was ignored because the foreground state changed.");
                    return false;
                }
                Logger.LogInfo($"Background state transition requested: \"{CurrentBackgroundState}\" --> \"{state}\". Force: {force}.");
                if (CurrentBackgroundState == state && !force)
                {
                    Logger.LogWarning("Same background state is already running. Ignore switching.");
                    return false;
                }

                // As in the foreground path, zeroing the active background id makes calls from the
                // outgoing background state stale.
                Interlocked.Exchange(ref activeBackgroundOperationId, 0);
                // Internal requests skip the outgoing state's OnStop, and an empty background slot
                // has nothing to stop.
                if (isInternalTransition)
                {
                    Logger.LogDebug($"Background state \"{CurrentBackgroundState}\" requested an internal transition.");
                }
                else if (CurrentBackgroundState is { } oldStateValue &&
                         States.TryGetValue(oldStateValue, out var oldState))
                {
                    try
                    {
                        await oldState.OnStop();
                    }
                    catch (Exception e)
                    {
                        Logger.LogError($"Cannot stop background state \"{oldStateValue}\": {e.Message}");
                    }
                }

                CurrentBackgroundState = state;

                // An unregistered state still occupies the slot and returns true, without starting
                // anything.
                if (!States.TryGetValue(state, out backgroundState))
                {
                    Logger.LogWarning($"Background state \"{state}\" does not exist. Use empty state instead.");
                    return true;
                }

                operationId = Interlocked.Increment(ref nextOperationId);
                Interlocked.Exchange(ref activeBackgroundOperationId, operationId);
            }
            finally
            {
                BackgroundTransitionGate.Release();
            }
        }
        finally
        {
            if (lockForegroundState)
            {
                TransitionGate.Release();
            }
        }

        try
        {
            await RunInBackgroundOperationScope(operationId, () => backgroundState.OnStart(argument));
        }
        catch (Exception e)
        {
            Logger.LogError($"Cannot start background state \"{state}\": {e.Message}");
            // A failed background start empties the slot through an internal stop, so the failed
            // state's OnStop is skipped.
            if (!IsStaleBackgroundOperation(operationId))
            {
                await RunInBackgroundOperationScope(operationId, StopBackgroundState);
            }
        }

        if (!IsStaleBackgroundOperation(operationId))
        {
            Logger.LogInfo($"Background state \"{state}\" is started.");
        }
        return true;
    }

    private async Task StopBackgroundStateInternal()
    {
        // Follows the same rules as a background switch: stale callers are ignored, an internal
        // stop skips OnStop, and an empty slot is a no-op.
        var callerOperationId = BackgroundOperationScope.Value;
        var isInternalTransition = callerOperationId is not null;
        if (IsStaleBackgroundOperation(callerOperationId))
        {
            Logger.LogWarning($"Background stop from stale operation \"{callerOperationId}\" was ignored.");
            return;
        }

        await BackgroundTransitionGate.WaitAsync();
        try
        {
            if (IsStaleBackgroundOperation(callerOperationId))
            {
                Logger.LogWarning($"Background stop from stale operation \"{callerOperationId}\" was ignored.");
                return;
            }
            if (CurrentBackgroundState is not { } oldStateValue)
            {
                return;
            }

            Interlocked.Exchange(ref activeBackgroundOperationId, 0);
            if (isInternalTransition)
            {
                Logger.LogDebug($"Background state \"{oldStateValue}\" requested an internal stop.");
            }
            else if (States.TryGetValue(oldStateValue, out var oldState))
            {
                try
                {
                    await oldState.OnStop();
                }
                catch (Exception e)
                {
                    Logger.LogError($"Cannot stop background state \"{oldStateValue}\": {e.Message}");
                }
            }

            CurrentBackgroundState = null;

            Logger.LogInfo($"Background state \"{oldStateValue}\" was stopped.");
        }
        finally
        {
            BackgroundTransitionGate.Release();
        }
    }

    private bool IsStaleOperation(long? operationId)
    {
        // Outside callers (a null id) are never stale; any other id is stale once a later or
        // in-progress transition has replaced it.
        return operationId is not null && operationId.Value != Interlocked.Read(ref activeOperationId);
    }

    private bool IsStaleBackgroundOperation(long? operationId)
    {
        return operationId is not null && operationId.Value != Interlocked.Read(ref activeBackgroundOperationId);
    }

    /// <summary>
    /// A value set in an AsyncLocal flows into the action and everything it awaits, which is how
    /// nested SwitchState calls learn their caller's operation. The previous id is restored
    /// afterwards, including when the action throws.
    /// </summary>
    private async Task RunInOperationScope(long operationId, Func<Task> action)
    {
        var previousOperationId = OperationScope.Value;
        OperationScope.Value = operationId;
        try
        {
            await action();
        }
        finally
        {
            OperationScope.Value = previousOperationId;
        }
    }

    /// <summary>
    /// Works like RunInOperationScope, but for the background slot's operation id.
    /// </summary>
    private async Task RunInBackgroundOperationScope(long operationId, Func<Task> action)
    {
        var previousOperationId = BackgroundOperationScope.Value;
        BackgroundOperationScope.Value = operationId;
        try
        {
            await action();
        }
        finally
        {
            BackgroundOperationScope.Value = previousOperationId;
        }
    }
}
