using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("starter_taskbar")]
public class MiniumToTrayProcessor : ProtocolProcessor<MiniumToTrayProcessor>
{
    public MiniumToTrayProcessor(string name) : base(name)
    {
    }
    
    public override async Task<object?> OnExecute(string data)
    {
        AppRuntime.MainWindow.Hide();
        await ReturnSuccess();
        
        return null;
    }
}
