using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Utilities;
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Bridge.Protocol;

/// <summary>
/// Base of the page commands: replies go back to the page under the processor's own Name.
/// </summary>
public abstract class ProtocolProcessor<TSelf>(string name) : IProtocolProcessor
{
    public string Name { get; } = name;

    protected ILogger Logger { get; } = AppRuntime.CreateLogger<TSelf>();

    public virtual void OnInit()
    {
    }

    public virtual Task<object?> OnExecute(string data)
    {
        return Task.FromResult<object?>(null);
    }

    protected Task Return(object value)
    {
        return JsUtilities.Eval(Name, value);
    }

    protected Task ReturnSuccess()
    {
        return Return(new { success = true });
    }

    protected Task ReturnFailure()
    {
        return Return(new { success = false });
    }
}

/// <summary>
/// A command whose data is JSON: it is deserialized to TData before OnExecute(TData) runs.
/// </summary>
public abstract class ProtocolProcessor<TSelf, TData>(string name) : ProtocolProcessor<TSelf>(name)
{
    public override Task<object?> OnExecute(string data)
    {
        return OnExecute(JsonConvert.DeserializeObject<TData>(data)!);
    }

    public virtual Task<object?> OnExecute(TData data)
    {
        return Task.FromResult<object?>(null);
    }
}
