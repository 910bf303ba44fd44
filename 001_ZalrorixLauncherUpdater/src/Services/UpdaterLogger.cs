/*
 * Appends one timestamped line per event to updater-startup.log in the given directory, or under
 * the local application data folder when no directory is given. Any failure while writing is
 * swallowed, so it can be called from exception handlers without raising a new exception.
 */
using System;
using System.IO;

namespace Zalrorix.LauncherUpdater.Services
{
    /// <summary>写入更新器启动日志。</summary>
    public static class UpdaterLogger
    {
        private const string LOG_FILE_NAME = "updater-startup.log";

        /// <summary>追加异常日志。</summary>
        /// <param name="logDirectory">更新器日志目录；为空时使用默认目录。</param>
        /// <param name="title">异常描述。</param>
        /// <param name="exception">捕获到的异常。</param>
        public static void Write(string logDirectory, string title, Exception exception)
        {
            try
            {
                string directory = string.IsNullOrWhiteSpace(logDirectory)
                    ? GetDefaultLogDirectory()
                    : logDirectory;

                Directory.CreateDirectory(directory);

                // The exception's ToString includes its type, message and stack trace, so a single
                // entry can span several lines under one timestamp.
                string message = exception == null
                    ? title
                    : title + ": " + exception;

                // The "O" format records the local time together with its UTC offset.
                string logLine = $"[{DateTimeOffset.Now:O}] {message}\r\n";

                File.AppendAllText(Path.Combine(directory, LOG_FILE_NAME), logLine);
            }
            catch
            {
                // 日志写入失败不应打断更新器自身的错误处理。
            }
        }

        private static string GetDefaultLogDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalrorixLauncher",
                "Updater");
        }
    }
}
