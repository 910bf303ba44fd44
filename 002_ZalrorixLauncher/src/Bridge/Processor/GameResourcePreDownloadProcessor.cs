using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Bridge.Processor;

/// <summary>
/// 启动指定资源版本的离线预下载。
/// 已安装版本直接回报完成；本地文件完整时会跳过联网状态任务。
/// </summary>
[ProtocolProcessor("game_resource_pre_download_download")]
public class GameResourcePreDownloadProcessor : ProtocolProcessor<GameResourcePreDownloadProcessor, ZalrorixResourceList>
{
    public GameResourcePreDownloadProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(ZalrorixResourceList data)
    {
        Task<bool>? transitionTask;
        await PreDownloadResourceCommandGate.WaitAsync();
        try
        {
            if (data == null)
            {
                throw new InvalidDataException("Pre-download resource list is missing.");
            }

            LogRequest(data);
            if (PreDownloadResourceStatusReporter.IsInstalled(data))
            {
                Logger.LogInfo($"Pre-download request is already installed: version={data.VersionKey}.");
                await PreDownloadResourceStatusReporter.ReportInstalledAsync(data);
                return null;
            }

            if (AppRuntime.TaskMachine.IsStateActive(TaskState.PreDownloadResourceStart))
            {
                if (ZalrorixResourceListIdentity.AreEquivalent(
                        AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList?.ResourceCache,
                        data))
                {
                    Logger.LogInfo($"Pre-download request reused the active task: version={data.VersionKey}.");
                    await PreDownloadResourceStatusReporter.ReportCurrent();
                    return null;
                }

                await AppRuntime.TaskMachine.SwitchState(TaskState.PreDownloadResourcePaused, null);
            }

            if (!File.Exists(PathUtilities.GameExePath))
            {
                await AppRuntime.TaskMachine.SwitchState(TaskState.PreDownloadResourceStart, data);
                return null;
            }

            var stateVersion = AppRuntime.TaskMachine.StateVersion;
            var downloader = ZalrorixResourcePreDownloader.CreateStaged();
            await downloader.Initialize(data);
            if (AppRuntime.TaskMachine.StateVersion != stateVersion)
            {
                Logger.LogInfo("Pre-download preparation was superseded by a newer launcher task.");
                return null;
            }

            if (downloader.IsComplete)
            {
                if (AppRuntime.TaskMachine.IsStateActive(TaskState.PreDownloadResourcePaused))
                {
                    await AppRuntime.TaskMachine.StopBackgroundState();
                }

                var activeDownloader = AppRuntime.PreDownloadResourceDownloader;
                if (activeDownloader is { IsRunning: false })
                {
                    AppRuntime.PreDownloadResourceDownloader = null;
                }

                downloader.Commit();
                Logger.LogInfo(
                    $"Pre-download request completed from verified local files: version={data.VersionKey}, " +
                    $"bytes={downloader.CurrentSize}/{downloader.TotalSize}.");
                await JsUtilities.ReportPreDownloadResource(downloader.CreateStatus("ready"));
                return null;
            }

            var startContext = new PreDownloadResourceStartContext(downloader);
            transitionTask = AppRuntime.TaskMachine.TrySwitchState(
                TaskState.PreDownloadResourceStart,
                stateVersion,
                startContext);
            await Task.WhenAny(startContext.Started, transitionTask);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Cannot prepare pre-download resource task: {ex.Message}");
            await JsUtilities.ReportError("预下载资源异常，请检查网络或磁盘后重试");
            return null;
        }
        finally
        {
            PreDownloadResourceCommandGate.Release();
        }

        try
        {
            if (!await transitionTask)
            {
                Logger.LogInfo("Pre-download start was superseded by a newer launcher task.");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"Cannot start pre-download resource task: {ex.Message}");
            await JsUtilities.ReportError("预下载资源异常，请检查网络或磁盘后重试");
        }

        return null;
    }

    private void LogRequest(ZalrorixResourceList data)
    {
        Logger.LogInfo(
            $"Pre-download request received: version={data.VersionKey}, " +
            $"assets={GetFileCount(data.AssetsZip)}/{GetTotalSize(data.AssetsZip)}, " +
            $"clientStatic={GetFileCount(data.ClientStaticZip)}/{GetTotalSize(data.ClientStaticZip)}, " +
            $"dll={GetFileCount(data.DllZip)}/{GetTotalSize(data.DllZip)}, " +
            $"rawFile={GetFileCount(data.RawFileZip)}/{GetTotalSize(data.RawFileZip)}.");
    }

    private static int GetFileCount(IReadOnlyCollection<ZalrorixResourceZipInfo>? files)
    {
        return files?.Count ?? 0;
    }

    private static long GetTotalSize(IEnumerable<ZalrorixResourceZipInfo>? files)
    {
        return files?
            .Where(static info => info != null)
            .Sum(static info => info.Size) ?? 0;
    }
}
