namespace Zalrorix.Launcher.Logger;

/// <summary>
/// Log takes an explicit level; the other four methods fix the level.
/// </summary>
public interface ILogger
{
    void Log(LogLevel logLevel,string content);
    
    void LogDebug(string obj);
    
    void LogInfo(string obj);
    
    void LogError(string obj);
    
    void LogWarning(string obj);
}

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error
}
