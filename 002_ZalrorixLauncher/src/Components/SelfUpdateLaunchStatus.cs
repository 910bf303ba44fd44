/*
 * Three possible outcomes of a launch attempt: started, cancelled or failed.
 */
using Zalrorix.Launcher.Logger;
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Components;

public enum SelfUpdateLaunchStatus
{
    Started,
    Cancelled,
    Failed
}
