using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;
using Microsoft.Win32;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("ticket")]
public class TicketProcessor : ProtocolProcessor<TicketProcessor>
{
    private const string REGISTRY_PATH = @"Software\examplestudio\zalrorix";

    private const string TOKEN_VALUE_NAME = "token";

    public TicketProcessor(string name) : base(name)
    {
    }
    
    public override async Task<object?> OnExecute(string data)
    {
        var token = string.Empty;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH, false);
            if (key != null)
            {
                var tokenVal = key.GetValue(TOKEN_VALUE_NAME);
                if (tokenVal is string && key.GetValueKind(TOKEN_VALUE_NAME) == RegistryValueKind.String)
                {
                    token = (string)tokenVal;
                    Logger.LogInfo("Ticket read from registry");
                }
            }
            if (string.IsNullOrEmpty(token))
            {
                Logger.LogInfo("Ticket is empty");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"Exception occurred when reading ticket from registry: {ex.Message}");
        }

        await Return(new ZalrorixTicket { Ticket = token });

        return null;
    }
}
