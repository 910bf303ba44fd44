using System.Threading.Tasks;
using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Bridge.Processor;

/// <summary>
/// 继续已生成的离线预下载清单。
/// 完整文件会提交，缺失文件沿用现有校验、断点和下载状态机恢复。
/// </summary>
[ProtocolProcessor("game_resource_pre_download_resume")]
public class GameResourcePreDownloadResumeProcessor : ProtocolProcessor<GameResourcePreDownloadResumeProcessor>
{
    public GameResourcePreDownloadResumeProcessor(string name) : base(name)
    {
    }

    public override async Task<object?> OnExecute(string data)
    {
        Task<bool>? transitionTask;
        await PreDownloadResourceCommandGate.WaitAsync();
        try
        {
            if (await PreDownloadResourceStatusReporter.TryClearInstalledTaskAsync())
            {
                await PreDownloadResourceStatusReporter.ReportCurrent();
                return null;
            }

            if (AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList == null ||
                AppRuntime.TaskMachine.IsStateActive(TaskState.PreDownloadResourceStart))
            {
                await PreDownloadResourceStatusReporter.ReportCurrent();
                return null;
            }

            var stateVersion = AppRuntime.TaskMachine.StateVersion;
            var downloader = ZalrorixResourcePreDownloader.CreateStaged();
            if (!await downloader.Initialize(null))
            {
                await PreDownloadResourceStatusReporter.ReportCurrent();
                return null;
            }

            if (AppRuntime.TaskMachine.StateVersion != stateVersion)
            {
                Logger.LogInfo("Pre-download resume was superseded by a newer launcher task.");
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
            Logger.LogError($"Cannot resume pre-download resource task: {ex.Message}");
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
                Logger.LogInfo("Pre-download resume was superseded by a newer launcher task.");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"Cannot start resumed pre-download resource task: {ex.Message}");
            await JsUtilities.ReportError("预下载资源异常，请检查网络或磁盘后重试");
        }

        return null;
    }
}
