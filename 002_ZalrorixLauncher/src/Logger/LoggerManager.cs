/*
 * Writes log records to the console with a colored level label, and to an on-disk log file as
 * length-prefixed encrypted records. It also hands out per-type loggers that feed the same
 * manager. Start must run before any logging, because it prunes old log files and opens the write
 * stream that Log, ReadCurrentSnapshot and Stop all use. One lock serializes Log and
 * ReadCurrentSnapshot, so a snapshot never catches a record half written. ZalrorixLogger only adds
 * the bound type's name as the source and forwards to Log.
 */
using System.IO;

using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Logger;

public class LoggerManager
{
    /// <summary>
    /// Captured once when the manager is constructed; these are the colors the reset helpers return
    /// to, not whatever the console shows later.
    /// </summary>
    private readonly ConsoleColor _defaultFgColor = Console.ForegroundColor;
    private readonly ConsoleColor _defaultBgColor = Console.BackgroundColor;

    /// <summary>
    /// Guards the console and file writes in Log and the flush-and-read in ReadCurrentSnapshot.
    /// </summary>
    private readonly object _lock = new();

    private FileStream Stream { get; set; } = null!;

    public string CurrentLogFilePath { get; private set; } = null!;

    private ILogger Logger { get; set; } = null!;

    public void Start()
    {
        #region Delete log file

        string? deleteError = null;
        try
        {
            // The logger is created before pruning so a pruning failure can be reported, but the
            // report must wait until Stream is open because Log writes to it.
            Logger = CreateLogger<LoggerManager>();
            var dir = new DirectoryInfo(PathUtilities.LauncherLogDirectoryPath);
            var logFiles = dir.GetFileSystemInfos("*.lmlog");
            // Keeps the ten newest *.lmlog files by creation time. With 13 files, sorting newest
            // first and skipping 10 deletes the 3 oldest; with 10 or fewer nothing is touched.
            // This runs before the current file is opened.
            if (logFiles.Length > 10)
            {
                foreach (var file in logFiles.OrderByDescending(f => f.CreationTime).Skip(10))
                {
                    file.Delete();
                }
            }
        }
        catch (Exception e)
        {
            // Logged once the log file is open.
            deleteError = "Failed to delete log file: " + e.Message;
        }

        #endregion

        #region Log

        CurrentLogFilePath = PathUtilities.LauncherLogFilePath;
        // FileShare.ReadWrite lets ReadCurrentSnapshot open a second, read-only handle while this
        // write handle stays open.
        Stream = File.Open(CurrentLogFilePath,
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.ReadWrite);
        if (deleteError != null)
        {
            Logger.LogError(deleteError);
        }
        #endregion
    }
    /// <summary>
    /// Releases the write stream opened by Start; Log and ReadCurrentSnapshot both depend on that
    /// stream.
    /// </summary>
    public void Stop()
    {
        Stream.Close();
        Stream.Dispose();
    }

    public (string fileName, byte[] content) ReadCurrentSnapshot()
    {
        lock (_lock)
        {
            // Flushing under the lock pushes buffered records to disk, so the separate read handle
            // below sees every record written so far.
            Stream.Flush();

            using var snapshotStream = new FileStream(
                CurrentLogFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            // The buffer is sized to the file length when the file is opened, and the result is
            // the raw length-prefixed encrypted records rather than readable text.
            var bytes = new byte[snapshotStream.Length];
            snapshotStream.Read(bytes, 0, bytes.Length);
            return (Path.GetFileName(CurrentLogFilePath), bytes);
        }
    }

    private void SwitchConsoleFgColor(ConsoleColor color)
#pragma warning disable CA1416 // This call site is unreachable on: 'OSX', 'tvOS'. 'Console.ForegroundColor' is unsupported on: 'tvOS'
        => Console.ForegroundColor = color;
#pragma warning restore CA1416

    private void ResetConsoleFgColor()
#pragma warning disable CA1416 // This call site is unreachable on: 'OSX', 'tvOS'. 'Console.ForegroundColor' is unsupported on: 'tvOS'
        => Console.ForegroundColor = _defaultFgColor;
#pragma warning restore CA1416

    private void SwitchConsoleBgColor(ConsoleColor color)
#pragma warning disable CA1416 // This call site is unreachable on: 'OSX', 'tvOS'. 'Console.BackgroundColor' is unsupported on: 'tvOS'
        => Console.BackgroundColor = color;
#pragma warning restore CA1416

    private void ResetConsoleBgColor()
#pragma warning disable CA1416 // This call site is unreachable on: 'OSX', 'tvOS'. 'Console.BackgroundColor' is unsupported on: 'tvOS'
        => Console.BackgroundColor = _defaultBgColor;
#pragma warning restore CA1416

    public void Log(LogLevel logLevel, string from, string content)
    {
        lock (_lock)
        {
            // Debug records are dropped from both console and file unless AppRuntime.DebugLogging
            // is on; every other level, including unrecognized ones, passes this check.
            if (!AppRuntime.DebugLogging && logLevel == LogLevel.Debug)
            {
                return;
            }

            // Labels are padded to six characters so the message text lines up across levels;
            // unknown levels get the debug label.
            string type;
            switch (logLevel)
            {
                case LogLevel.Debug:
                    type = "debug:";
                    break;
                case LogLevel.Info:
                    type = "info :";
                    break;
                case LogLevel.Warn:
                    type = "warn :";
                    break;
                case LogLevel.Error:
                    type = "error:";
                    break;
                default:
                    type = "debug:";
                    break;
            }

            Console.Write($"{DateTime.Now:G} | ");
            // Only the level label is colored; the label is reset to the captured default right
            // after, so the message prints in that color.
            SwitchConsoleFgColor(logLevel switch
            {
                LogLevel.Debug => _defaultFgColor,
                LogLevel.Info => ConsoleColor.Green,
                LogLevel.Warn => ConsoleColor.Yellow,
                LogLevel.Error => ConsoleColor.Red,
                _ => _defaultFgColor
            });
            Console.Write(type);
            ResetConsoleFgColor();
            Console.Write(content + " | " + from);
            Console.WriteLine();

            // Each file record is the whole line encrypted on its own, preceded by its byte length
            // from BitConverter (4 bytes, in the machine's byte order). A reader therefore walks
            // the file as length, payload, length, payload.
            var encryptedBytes = AesEncryption.Encrypt($"{DateTime.Now:G} | {type} {content} | {from}\n");
            var lengthBytes = BitConverter.GetBytes(encryptedBytes.Length);
            // Length
            Stream.Write(lengthBytes);
            // Flushing after each part keeps the file on disk current for snapshots and for
            // readers outside this process.
            Stream.Flush();

            // Real Content
            Stream.Write(encryptedBytes);
            Stream.Flush();
        }
    }

    /// <summary>
    /// The manager's own shortcuts tag their records with LoggerManager as the source.
    /// </summary>
    public void LogDebug(string message)
    {
        Log(LogLevel.Debug, nameof(LoggerManager), message);
    }

    public void LogInfo(string message)
    {
        Log(LogLevel.Info, nameof(LoggerManager), message);
    }

    public void LogError(string message)
    {
        Log(LogLevel.Error, nameof(LoggerManager), message);
    }

    public void LogWarning(string message)
    {
        Log(LogLevel.Warn, nameof(LoggerManager), message);
    }

    public ILogger CreateLogger<T>()
    {
        return new ZalrorixLogger<T>(this);
    }
}

/// <summary>
/// Tags each record with the simple name of T (Type.Name, without namespace) and forwards it to the
/// shared manager, so every such logger shares its lock and file.
/// </summary>
public class ZalrorixLogger<T>(LoggerManager loggerManager) : ILogger
{
    private Type BoundType { get; set; } = typeof(T);

    public void Log(LogLevel logLevel, string content)
    {
        loggerManager.Log(logLevel, BoundType.Name, content);
    }

    public void LogDebug(string message)
    {
        Log(LogLevel.Debug, message);
    }

    public void LogInfo(string message)
    {
        Log(LogLevel.Info, message);
    }

    public void LogError(string message)
    {
        Log(LogLevel.Error, message);
    }

    public void LogWarning(string message)
    {
        Log(LogLevel.Warn, message);
    }
}
