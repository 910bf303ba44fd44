/*
 * Logging contract with one level-based method plus a shortcut for each of the four levels.
 */
namespace Zalrorix.Launcher.Logger;

public interface ILogger
{
    void Log(LogLevel logLevel,string content);
    
    void LogDebug(string message);
    
    void LogInfo(string message);
    
    void LogError(string message);
    
    void LogWarning(string message);
}

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error
}
