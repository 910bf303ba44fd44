using Zalrorix.Launcher.Bridge.Protocol;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("starter_mini")]
public class MiniumStarterProcessor : ProtocolProcessor<MiniumStarterProcessor>
{
    public MiniumStarterProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        AppRuntime.MainWindow.WindowState = System.Windows.WindowState.Minimized;
        await ReturnSuccess();
        
        return null;
    }
}
