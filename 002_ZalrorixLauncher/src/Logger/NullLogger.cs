/*
 * Discards every message; LauncherTaskMachine falls back to it when neither a logger nor a
 * LoggerManager is available.
 */
namespace Zalrorix.Launcher.Logger;

internal sealed class NullLogger : ILogger
{
    public void Log(LogLevel logLevel, string content)
    {
    }

    public void LogDebug(string message)
    {
    }

    public void LogInfo(string message)
    {
    }

    public void LogError(string message)
    {
    }

    public void LogWarning(string message)
    {
    }
}
