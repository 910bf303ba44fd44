/*
 * Runs one update and exposes its state to the window through properties that raise change
 * notifications. RunAsync downloads the package next to the updater executable, waits for the old
 * launcher process to exit, and extracts into the install directory while the updater's own folder
 * is kept off-limits. It then starts the launcher found there. Progress callbacks from the
 * downloader and extractor can arrive off the UI thread, so each is posted to the dispatcher
 * before it touches bound properties. Every failure is logged, shown through ShowError and
 * returned as false so the window stays open, and the package is deleted whatever the outcome.
 */
using Zalrorix.LauncherUpdater.Models;
using Zalrorix.LauncherUpdater.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace Zalrorix.LauncherUpdater.ViewModels
{
    /// <summary>主窗口视图模型；负责更新流程与 UI 状态。</summary>
    public sealed class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Null when the command line could not be parsed; RunAsync checks this first, and
        /// LogDirectory then yields null.
        /// </summary>
        private readonly UpdaterArgs updaterArgs;
        private readonly FileDownloader downloader;
        private readonly ZipExtractor extractor;

        private string statusText = "正在初始化...";
        private double progress;
        private string progressInfo = string.Empty;
        private bool isProgressVisible;
        private bool isError;

        public MainWindowViewModel(UpdaterArgs updaterArgs)
        {
            this.updaterArgs = updaterArgs;
            this.downloader = new FileDownloader();
            this.extractor = new ZipExtractor();
        }

        /// <summary>更新器启动日志目录；参数为空时使用默认目录。</summary>
        public string LogDirectory => this.updaterArgs?.LogDirectory;

        /// <summary>状态文本。</summary>
        public string StatusText
        {
            get => statusText;
            private set => SetProperty(ref statusText, value);
        }

        /// <summary>当前阶段进度，取值 0-100。</summary>
        public double Progress
        {
            get => progress;
            private set => SetProperty(ref progress, value);
        }

        /// <summary>当前阶段的百分比或字节进度。</summary>
        public string ProgressInfo
        {
            get => progressInfo;
            private set => SetProperty(ref progressInfo, value);
        }

        public bool IsProgressVisible
        {
            get => isProgressVisible;
            private set => SetProperty(ref isProgressVisible, value);
        }

        /// <summary>错误态，供 XAML 样式绑定。</summary>
        public bool IsError
        {
            get => isError;
            private set => SetProperty(ref isError, value);
        }

        /// <summary>执行下载、解压与 Launcher 重启。</summary>
        /// <returns>更新成功时为 <c>true</c>。</returns>
        public async Task<bool> RunAsync()
        {
            if (this.updaterArgs == null)
            {
                ArgumentException exception = new ArgumentException("需要 ZipUrl InstallDir [LogDirectory] [LauncherProcessId] 参数。");
                UpdaterLogger.Write(LogDirectory, "启动参数无效", exception);
                ShowError("启动参数无效（需要 ZipUrl InstallDir）。");
                return false;
            }

            // The package is written into the updater's own folder, the same folder later passed
            // as protectedDirectory, so extraction can overwrite neither the updater nor the
            // package.
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string zipPath = Path.Combine(appDir, "update.zip");
            Console.WriteLine(zipPath);
            try
            {
                await DownloadAsync(this.updaterArgs.ZipUrl, zipPath);

                // The wait comes after the download, so the launcher keeps running while the
                // package is fetched, and before extraction, so its process has ended before its
                // files are replaced.
                StatusText = "正在等待 Launcher 退出...";

                await LauncherProcessWaiter.WaitForExitAsync(this.updaterArgs.LauncherProcessId);

                await ExtractAsync(zipPath, this.updaterArgs.InstallDir);

                StatusText = "更新完成，正在启动 Launcher...";
                // Launch errors are caught separately so the message tells the user the files were
                // already updated.
                try
                {
                    LaunchLauncher(this.updaterArgs.InstallDir);
                }
                catch (Exception launchException)
                {
                    UpdaterLogger.Write(LogDirectory, "更新完成但启动 Launcher 失败", launchException);
                    ShowError("更新完成，但启动 Launcher 失败：" + launchException.Message);
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                UpdaterLogger.Write(LogDirectory, "更新失败", exception);
                ShowError("更新失败：" + exception.Message);
                return false;
            }
            finally
            {
                // Runs after success, update failure and launch failure alike; TryDelete swallows
                // any error, for example when the file is still in use.
                TryDelete(zipPath);
            }
        }

        /// <summary>展示错误并保留窗口供用户查看。</summary>
        /// <param name="message">错误信息。</param>
        public void ShowError(string message)
        {
            IsError = true;
            StatusText = message;
        }

        private async Task DownloadAsync(string url, string zipPath)
        {
            IsProgressVisible = true;
            Progress = 0;
            ProgressInfo = string.Empty;
            StatusText = "正在下载更新...";

            await downloader.DownloadAsync(url, zipPath, downloadProgress =>
            {
                // Each snapshot is captured in the closure and posted, so updates already queued
                // are applied in order even after the download has returned.
                PostToUi(() => UpdateDownloadProgress(downloadProgress));
            });

            // Forces a full bar even when the final snapshot reported 0 percent, as it does for an
            // empty body.
            Progress = 100;
        }

        private async Task ExtractAsync(string zipPath, string installDirectory)
        {
            IsProgressVisible = true;
            StatusText = "正在解压安装...";
            Progress = 0;
            ProgressInfo = "0.0%";

            await extractor.ExtractAsync(zipPath, installDirectory, extractProgress =>
            {
                PostToUi(() => UpdateExtractProgress(extractProgress));
            }, protectedDirectory: AppDomain.CurrentDomain.BaseDirectory);

            Progress = 100;
            ProgressInfo = "100.0%";
        }


        private void UpdateDownloadProgress(DownloadProgress downloadProgress)
        {
            Progress = downloadProgress.Percentage;

            string receivedText = FormatSize(downloadProgress.ReceivedBytes);
            // While the length is unknown, TotalBytes is -1 and Percentage stays 0 as the received
            // bytes keep growing.
            string totalText = downloadProgress.TotalBytes > 0
                ? FormatSize(downloadProgress.TotalBytes)
                : "未知";
            // Speed is truncated to whole bytes. The final snapshot carries 0, so once the
            // download completes the line ends in "0.0 B/s".
            string speedText = FormatSize((long)downloadProgress.BytesPerSecond) + "/s";

            ProgressInfo = $"{receivedText} / {totalText}  ({downloadProgress.Percentage:0.0}%)  {speedText}";
        }

        private void UpdateExtractProgress(double extractProgress)
        {
            Progress = extractProgress;
            ProgressInfo = $"{extractProgress:0.0}%";
        }

        private static void PostToUi(Action action)
        {
            Application application = Application.Current;

            // Runs inline when there is no WPF Application or when already on the UI thread;
            // otherwise the action is queued without waiting for it.
            if (application == null || application.Dispatcher.CheckAccess())
            {
                action();
                return;
            }

            application.Dispatcher.BeginInvoke(action);
        }

        private static void LaunchLauncher(string installDirectory)
        {
            string launcherPath = LauncherLocator.FindLauncher(installDirectory);

            // The working directory is the launcher's own folder, so relative paths it uses
            // resolve there and not in the updater's directory.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = launcherPath,
                WorkingDirectory = Path.GetDirectoryName(launcherPath),
                UseShellExecute = true,
            };

            Process.Start(startInfo);
        }



        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private static string FormatSize(long bytes)
        {
            // Negative input is clamped so it shows as "0.0 B".
            if (bytes < 0)
            {
                bytes = 0;
            }

            string[] units =
            {
                "B",
                "KB",
                "MB",
                "GB",
                "TB"
            };

            double value = bytes;
            int unitIndex = 0;

            // Divides by 1024 until the value drops below 1024 or the unit reaches TB. For
            // example, 5,242,880 bytes becomes 5120 KB, then 5 MB, shown as "5.0 MB".
            while (value >= 1024 && unitIndex < units.Length - 1)
            {
                value /= 1024;
                unitIndex++;
            }

            return $"{value:0.0} {units[unitIndex]}";
        }
    }
}
