/*
 * Waits on a thread-pool thread for a given launcher process to end, so its files can be
 * overwritten, and fails after a timeout of 30 seconds by default. A null ID completes at once.
 * Invalid arguments throw synchronously before any task is created.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Zalrorix.LauncherUpdater.Services
{
    /// <summary>在替换 Launcher 文件前等待当前进程退出。</summary>
    public static class LauncherProcessWaiter
    {
        private const int DEFAULT_WAIT_TIMEOUT_MILLISECONDS = 30 * 1000;

        private const string WAIT_TIMEOUT_MESSAGE = "等待 Launcher 退出超时，请关闭 Launcher 后重新更新。";

        /// <summary>等待指定 Launcher 进程退出。</summary>
        /// <param name="launcherProcessId">仍在运行的 Launcher 进程 ID；为空表示不必等待。</param>
        /// <param name="timeoutMilliseconds">等待超时时间，单位为毫秒。</param>
        /// <returns>等待操作对应的任务。</returns>
        public static Task WaitForExitAsync(int? launcherProcessId, int timeoutMilliseconds = DEFAULT_WAIT_TIMEOUT_MILLISECONDS)
        {
            if (!launcherProcessId.HasValue)
            {
                return Task.CompletedTask;
            }

            if (launcherProcessId.Value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(launcherProcessId));
            }

            if (timeoutMilliseconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
            }

            // Task.Run keeps the blocking WaitForExit off the caller's thread, which in this
            // program is the UI thread.
            return Task.Run(() =>
            {
                Process process;

                try
                {
                    // GetProcessById throws ArgumentException when no process has this ID; the
                    // catch below treats that as the process having already exited.
                    process = Process.GetProcessById(launcherProcessId.Value);
                }
                catch (ArgumentException)
                {
                    // 进程已退出。
                    return;
                }

                using (process)
                {
                    if (!process.WaitForExit(timeoutMilliseconds))
                    {
                        // The timeout surfaces as a faulted task whose message asks the user to
                        // close the launcher and run the update again.
                        throw new TimeoutException(WAIT_TIMEOUT_MESSAGE);
                    }
                }
            });
        }
    }
}
