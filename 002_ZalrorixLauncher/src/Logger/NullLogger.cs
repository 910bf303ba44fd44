namespace Zalrorix.Launcher.Logger;

/// <summary>
/// Used when no logger manager exists yet; every call does nothing.
/// </summary>
internal sealed class NullLogger : ILogger
{
    public void Log(LogLevel logLevel, string content)
    {
    }

    public void LogDebug(string obj)
    {
    }

    public void LogInfo(string obj)
    {
    }

    public void LogError(string obj)
    {
    }

    public void LogWarning(string obj)
    {
    }
}
