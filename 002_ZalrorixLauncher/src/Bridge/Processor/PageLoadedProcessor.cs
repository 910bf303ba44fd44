using System.Windows;
using Zalrorix.Launcher.Bridge.Protocol;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("page_loaded")]
public class PageLoadedProcessor : ProtocolProcessor<PageLoadedProcessor>
{
    public PageLoadedProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        await Task.Delay(100);
        Logger.LogInfo("Page loaded");
        
        await AppRuntime.PostLoad();
        
        AppRuntime.DispatcherInvoke(() =>
                                    {
                                        AppRuntime.MainWindow.WebVisibility =
                                            Visibility.Visible;
                                        AppRuntime.MainWindow.ShowWindowCloseButton =
                                            false;
                                    }
        );

        return null;
    }
}
