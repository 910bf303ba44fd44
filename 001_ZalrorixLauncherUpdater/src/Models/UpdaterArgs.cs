using System;

namespace Zalrorix.LauncherUpdater.Models
{
    /// <summary>更新器启动参数：ZipUrl InstallDir [LogDirectory] [LauncherProcessId]。</summary>
    public sealed class UpdaterArgs
    {
        /// <summary>Launcher 更新包下载地址。</summary>
        public string ZipUrl { get; private set; }

        /// <summary>Launcher 安装目录。</summary>
        public string InstallDir { get; private set; }

        /// <summary>更新器启动日志目录；为空时使用默认目录。</summary>
        public string LogDirectory { get; private set; }

        /// <summary>需要等待退出的 Launcher 进程 ID；为空表示不必等待。</summary>
        public int? LauncherProcessId { get; private set; }

        /// <summary>按位置解析启动参数。</summary>
        /// <param name="args">命令行参数。</param>
        /// <returns>参数有效时为解析结果，否则为 <c>null</c>。</returns>
        public static UpdaterArgs Parse(string[] args)
        {
            // At least the zip URL and install directory must be present and non-blank; fewer
            // arguments reject the whole call.
            if (args == null || args.Length < 2 ||
                string.IsNullOrWhiteSpace(args[0]) || string.IsNullOrWhiteSpace(args[1]))
            {
                return null;
            }

            // A blank third argument leaves LogDirectory null, so the updater's default log
            // directory is used.
            UpdaterArgs result = new UpdaterArgs
            {
                ZipUrl = args[0],
                InstallDir = args[1],
                LogDirectory = args.Length > 2 && !string.IsNullOrWhiteSpace(args[2]) ? args[2] : null
            };

            // A blank fourth argument means there is no process to wait for. A value that is not a
            // number, or is zero or below, rejects the whole call rather than being ignored.
            if (args.Length > 3 && !string.IsNullOrWhiteSpace(args[3]))
            {
                int processId;

                if (!int.TryParse(args[3], out processId) || processId <= 0)
                {
                    return null;
                }

                result.LauncherProcessId = processId;
            }

            return result;
        }
    }
}
