/*
 * Chooses the one launcher executable to start from the top level of an install directory. Names
 * of the form Zalrorix.Launcher.<channel>.<environment>.exe with a listed channel and environment
 * are preferred. The bare Zalrorix.Launcher.exe is used only when no such file exists. Finding
 * none, or more than one candidate, throws instead of picking one, and all matching ignores case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zalrorix.LauncherUpdater.Services
{
    /// <summary>在安装目录中查找 Launcher；校验文件名中的渠道与环境。</summary>
    public static class LauncherLocator
    {
        private const string LAUNCHER_EXE_NAME = "Zalrorix.Launcher.exe";

        private static readonly HashSet<string> supportedChannels = new HashSet<string>(
            new[] { "renriza", "bilibili", "renriza_gf" },
            StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> supportedEnvironments = new HashSet<string>(
            new[] { "DEV", "Beta", "Prod" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>命名的 Launcher 已存在时不应再实施旧的裸文件名发现。</summary>
        /// <param name="installDirectory">安装目录路径。</param>
        /// <returns>可启动的 Launcher 文件路径。</returns>
        public static string FindLauncher(string installDirectory)
        {
            if (string.IsNullOrWhiteSpace(installDirectory))
            {
                throw new ArgumentException("安装目录不能为空。", nameof(installDirectory));
            }

            string installRoot = Path.GetFullPath(installDirectory);
            // Subdirectories are not searched. The list is built once so the qualified and bare
            // passes share one directory scan.
            string[] allExecutables = Directory.EnumerateFiles(installRoot, "*.exe", SearchOption.TopDirectoryOnly).ToArray();
            // The sort only fixes the order of names in the "multiple launchers" error, because
            // any count above one throws.
            string[] launchers = allExecutables
                .Where(IsQualifiedLauncher)
                .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (launchers.Length == 0)
            {
                // For example, a folder holding both Zalrorix.Launcher.exe and
                // Zalrorix.Launcher.bilibili.Prod.exe returns only the latter.
                launchers = allExecutables.Where(IsBareLauncher).ToArray();
            }

            if (launchers.Length == 0)
            {
                throw new FileNotFoundException("安装目录中未找到 Zalrorix.Launcher.(renriza|bilibili|renriza_gf).(DEV|Beta|Prod).exe 或 Zalrorix.Launcher.exe。");
            }

            if (launchers.Length > 1)
            {
                throw new InvalidOperationException("安装目录中找到多个可用的 Launcher，无法确定启动目标：" + string.Join(", ", launchers.Select(Path.GetFileName)));
            }

            return launchers[0];
        }

        public static bool IsSupportedLauncher(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            return IsBareLauncher(path) || IsQualifiedLauncher(path);
        }

        private static bool IsBareLauncher(string path)
        {
            return string.Equals(Path.GetFileName(path), LAUNCHER_EXE_NAME, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsQualifiedLauncher(string path)
        {
            // The name without its extension is split on dots. "Zalrorix.Launcher.renriza_gf.Beta"
            // gives four parts and matches, while a name with a fifth segment or only two segments
            // fails the length check.
            string[] parts = Path.GetFileNameWithoutExtension(path).Split('.');
            return parts.Length == 4 &&
                   string.Equals(parts[0], "Zalrorix", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(parts[1], "Launcher", StringComparison.OrdinalIgnoreCase) &&
                   supportedChannels.Contains(parts[2]) &&
                   supportedEnvironments.Contains(parts[3]);
        }
    }
}
