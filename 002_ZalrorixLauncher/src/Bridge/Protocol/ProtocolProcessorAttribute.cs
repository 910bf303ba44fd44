namespace Zalrorix.Launcher.Bridge.Protocol;

/// <summary>
/// Names the page command a processor class handles; the registry creates the class with this name.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ProtocolProcessorAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
