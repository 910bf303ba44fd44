using Zalrorix.Launcher.Bridge.Protocol;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("log_debug_on")]
public class LogDebugOnProcessor : ProtocolProcessor<LogDebugOnProcessor>
{
    public LogDebugOnProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        AppRuntime.EnableDebugMode();
        Logger.LogInfo("Debug mode enabled");
        await ReturnSuccess();

        return null;
    }
}
