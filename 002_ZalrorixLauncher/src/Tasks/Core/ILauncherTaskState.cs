/*
 * Contract for a task phase that exposes its TaskState and has init, start and stop hooks.
 */
using System.Threading.Tasks;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Tasks.Core;

public interface ILauncherTaskState
{
    TaskState State { get; }
    Task OnInitAtStart();
    Task OnStart(object argument);
    Task OnStop();
}
