using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Tasks.Core;

/// <summary>
/// Base of the launcher's task states; SwitchTo asks the task machine for the next state.
/// </summary>
public abstract class BaseState(TaskState state) : ILauncherTaskState
{
    public TaskState State { get; } = state;

    protected virtual ILogger Logger { get; } = AppRuntime.CreateLogger<BaseState>();

    public abstract Task OnInitAtStart();

    public abstract Task OnStart(object? argument);

    public virtual Task OnStop()
    {
        return Task.CompletedTask;
    }

    protected Task SwitchTo(TaskState state)
    {
        return AppRuntime.TaskMachine.SwitchState(state);
    }
}

/// <summary>
/// A state whose logger is named for T.
/// </summary>
public abstract class BaseState<T>(TaskState state) : BaseState(state)
{
    protected override ILogger Logger { get; } = AppRuntime.CreateLogger<T>();
}
