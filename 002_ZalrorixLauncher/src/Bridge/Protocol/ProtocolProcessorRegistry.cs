using System.Reflection;
using Zalrorix.Launcher.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalrorix.Launcher.Bridge.Protocol;

/// <summary>
/// Creates every [ProtocolProcessor] class of the launcher and routes the page's messages
/// ({ "protocol": name, "data": ... }) to the processor of that name.
/// </summary>
public class ProtocolProcessorRegistry
{
    private Dictionary<string, IProtocolProcessor> Processors { get; } = [];

    private ILogger Logger { get; } = AppRuntime.CreateLogger<ProtocolProcessorRegistry>();

    public void Register()
    {
        foreach (var type in typeof(ProtocolProcessorRegistry).Assembly.GetTypes())
        {
            var attr = type.GetCustomAttribute<ProtocolProcessorAttribute>();
            if (attr is null || type.IsAbstract)
            {
                continue;
            }

            if (Activator.CreateInstance(type, attr.Name) is not IProtocolProcessor processor)
            {
                continue;
            }

            if (!Processors.TryAdd(attr.Name, processor))
            {
                Logger.LogError($"Protocol processor \"{attr.Name}\" already exists.");
                continue;
            }

            processor.OnInit();
        }
    }

    /// <summary>
    /// A string data is passed as it is, an object or array as its JSON, no data as "".
    /// </summary>
    public async Task HandleMessage(string message)
    {
        string? protocol = null;
        try
        {
            var json = JObject.Parse(message);
            protocol = json.Value<string>("protocol");
            var data = json["data"] switch
            {
                null or { Type: JTokenType.Null or JTokenType.Undefined } => string.Empty,
                { Type: JTokenType.String } token => token.Value<string>()!,
                var token => token.ToString(Formatting.None)
            };

            if (protocol is null || !Processors.TryGetValue(protocol, out var processor))
            {
                Logger.LogWarning($"No protocol processor for \"{protocol}\".");
                return;
            }

            Logger.LogDebug($"Protocol \"{protocol}\" received: {data}");
            await processor.OnExecute(data);
        }
        catch (Exception e)
        {
            Logger.LogError($"Protocol \"{protocol}\" failed: {e.Message}");
        }
    }
}
