/*
 * Verifies installed game files against a downloaded hash list and downloads again any file that
 * is missing or whose MD5 differs, reporting progress to the web UI as a count of checked files.
 * OnStart starts RepairAsync, which loads the table from the request URL and walks it through
 * CheckFile and RepairFile; replacement files come from a "files/" folder beside the hash list.
 * OnStop cancels the shared token source and waits for the running task. Each step rechecks that
 * the machine is still in RepairingGame, so a switch away ends the run without further reports.
 * Download failures are gathered in RepairFailed and shown once at the end.
 */
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Tasks.Core;
using Zalrorix.Launcher.Utilities;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Zalrorix.Launcher.Tasks;

[LauncherState(TaskState.RepairingGame)]
public class RepairingGameState(TaskState state) : BaseState<RepairingGameState>(state)
{
    /// <summary>
    /// Hash list for the current run, read by index in table order; stays null when loading failed.
    /// </summary>
    ZalrorixFileTable? Table { get; set; }
    /// <summary>
    /// Base URL for file downloads, derived from the hash list URL in LoadFileTable; each entry's
    /// Path is appended to it.
    /// </summary>
    string Url { get; set; } = string.Empty;
    /// <summary>
    /// Created again on every run, so OnStop only cancels the run in progress.
    /// </summary>
    CancellationTokenSource? Source { get; set; }
    /// <summary>
    /// Copy of Source.Token shared by the HTTP calls, the file writes and the loop's cancellation
    /// checks.
    /// </summary>
    CancellationToken Token { get; set; }
    /// <summary>
    /// Set by RepairFile on any download or write error and reset at the start of each run; read
    /// once after the loop.
    /// </summary>
    bool RepairFailed { get; set; }
    /// <summary>
    /// A repair is not resumed at launcher start; the machine goes straight back to Default.
    /// </summary>
    public override async Task OnInitAtStart()
    {
        await SwitchTo(TaskState.Default);
    }
    /// <summary>
    /// The run in progress, awaited by OnStop; a completed task when idle, so OnStop returns at
    /// once.
    /// </summary>
    private Task RepairTask { get; set; } = Task.CompletedTask;
    public override Task OnStart(object? argument)
    {
        var task = RepairAsync(argument);
        // The task is stored before the wrapper is returned, so OnStop can await the real run
        // while the caller awaits the wrapper.
        RepairTask = task;
        return AwaitRepairAsync(task);
    }
    private async Task AwaitRepairAsync(Task task)
    {
        try
        {
            await task;
        }
        finally
        {
            // Clears the field only if no later OnStart has replaced it, so an older run finishing
            // does not hide a newer one from OnStop.
            if (ReferenceEquals(RepairTask, task))
            {
                RepairTask = Task.CompletedTask;
            }
        }
    }
    private async Task RepairAsync(object? argument)
    {
        // 修复游戏文件
        this.Source = new CancellationTokenSource();
        this.Token = Source.Token;
        RepairFailed = false;
        // If the machine has already left RepairingGame, the run ends before sending any report.
        if (AppRuntime.TaskMachine.CurrentState != TaskState.RepairingGame)
        {
            return;
        }
        var installedInfo = AppRuntime.Preference.InstalledAppInfo;
        // First "verifying" report, sent before the hash list is fetched; later reports carry file
        // counts instead of these 0 of 100 totals.
        await JsUtilities.ReportGame(new GameStatusEventArg
        {
            Status = "verifying",
            CurrentSize = 0,
            Speed = 0,
            TotalSize = 100,
            GameVersion = installedInfo.AppClientVersion,
            GameEnv = installedInfo.AppEnv,
            GameBuildId = installedInfo.BuildId
        });

        // Only a UrlRequest argument loads a table; with any other argument the method ends after
        // the first report and does not switch state.
        if (argument is UrlRequest request)
        {
            Table = await LoadFileTable(request);
            if (Table is not null)
            {
                // Progress counts files, not bytes: after the 3rd of 10 entries the report carries
                // CurrentSize 3 and TotalSize 10.
                for (var i = 0; i < Table.Count; i++)
                {
                    // A cancel seen before a file ends the run quietly, while one seen after a
                    // file throws OperationCanceledException, which OnStop absorbs.
                    if (Source.IsCancellationRequested)
                    {
                        return;
                    }
                    await CheckFile(Table[i]);
                    Token.ThrowIfCancellationRequested();
                    if (AppRuntime.TaskMachine.CurrentState != TaskState.RepairingGame)
                    {
                        return;
                    }
                    await JsUtilities.ReportGame(new GameStatusEventArg
                    {
                        Status = "verifying",
                        CurrentSize = i + 1,
                        Speed = 0,
                        TotalSize = Table.Count,
                        GameVersion = installedInfo.AppClientVersion,
                        GameEnv = installedInfo.AppEnv,
                        GameBuildId = installedInfo.BuildId
                    });
                }
            }
            // Also catches a cancel that made LoadFileTable return null, so no failure message is
            // shown for a stopped run.
            Token.ThrowIfCancellationRequested();
            if (AppRuntime.TaskMachine.CurrentState != TaskState.RepairingGame)
            {
                return;
            }
            // A hash list or file that could not be had is shown as an error before "ready".
            if (Table is null || RepairFailed)
            {
                await JsUtilities.ReportError("游戏修复失败，请检查网络后重试");
            }
            await JsUtilities.ReportGame(new GameStatusEventArg
            {
                Status = "ready",
                GameVersion = installedInfo.AppClientVersion,
                GameEnv = installedInfo.AppEnv,
                GameBuildId = installedInfo.BuildId
            });
            await SwitchTo(TaskState.Default);
        }
    }
    /// <summary>
    /// Cancels first and then waits, so the loop stops at its next check; cancellation is absorbed
    /// and any other error is only logged.
    /// </summary>
    public override async Task OnStop()
    {
        if (Source is not null)
        {
            await Source.CancelAsync();
        }
        try
        {
            await RepairTask;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Logger.LogWarning("Repair task stopped with an error: " + exception.Message);
        }
    }
    private async Task<ZalrorixFileTable?> LoadFileTable(UrlRequest request)
    {
        // Replace acts on every "hash.json" in the string; a URL ending in v1/hash.json gives a
        // base ending in v1/files/, so an entry data/a.pak is later fetched from
        // v1/files/data/a.pak.
        Url = request.Url.Replace("hash.json", "files/");
        using var client = new HttpClient();
        try
        {
            using var response = await client.GetAsync(request.Url, cancellationToken: Token);
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync(cancellationToken: Token);
            // A JSON body of null also comes back as null and is reported like a failed download.
            return JsonConvert.DeserializeObject<ZalrorixFileTable>(text);
        }
        catch (Exception exception)
        {
            Logger.LogError("Error when getting file table: " + exception.Message);
            // Any failure, including cancellation, yields null; the caller reports it unless
            // cancelled.
            return null;
        }
    }
    private async Task RepairFile(ZalrorixFileInfo file, FileInfo localFile)
    {
        // The whole file is read into memory before being written.
        var url = Url + file.Path;
        Logger.LogInfo($"Starting repairing file \"{file.Path}\". Download at url: \"{url}\"");
        using var client = new HttpClient();
        try
        {
            using var response = await client.GetAsync(url, cancellationToken: Token);
            response.EnsureSuccessStatusCode();
            var buffer = await response.Content.ReadAsByteArrayAsync(cancellationToken: Token);
            // Creates missing parent folders, so an entry in a subfolder that does not exist yet
            // can still be written.
            if (localFile.Directory is not null && !localFile.Directory.Exists)
            {
                localFile.Directory.Create();
            }
            // Overwrites the whole file; a download error is logged and recorded, so the loop goes
            // on with the next file and the repair ends with an error.
            await File.WriteAllBytesAsync(localFile.FullName, buffer, Token);
        }
        catch (Exception exception)
        {
            RepairFailed = true;
            Logger.LogError("Error when repair file \"" + file.Path + "\": " + exception.Message);
        }
    }
    private async Task CheckFile(ZalrorixFileInfo file)
    {
        Logger.LogInfo("Checking file: " + file.Path);
        var installDir = PathUtilities.InstallDir;
        // GetFullPath resolves ".." segments, so an entry such as ../x ends up outside the install
        // folder and is caught by the check below.
        var localPath = Path.GetFullPath(Path.Combine(installDir, file.Path));
        if (!IsInsideDirectory(installDir, localPath))
        {
            Logger.LogError("File path is outside the install directory: " + file.Path);
            // Such an entry is logged and skipped without a download, and RepairFailed is not set.
            return;
        }
        var localFile = new FileInfo(localPath);
        if (localFile.Exists)
        {
            var md5 = await HashUtilities.GetMD5Async(localFile);
            // Only the local hash is lowercased, so the table's Md5 has to be lowercase hex to
            // match.
            if (md5.ToLower() != file.Md5)
            {
                Logger.LogInfo($"MD5 mismatch: {file.Path}. Local file md5 is \"{md5}\" but should be \"{file.Md5}\"");
                await RepairFile(file, localFile);
            }
        }
        else
        {
            Logger.LogInfo("File missing: " + file.Path);
            await RepairFile(file, localFile);
        }
    }
    /// <summary>
    /// Appends a trailing separator before the prefix test, so a sibling folder such as Game2 does
    /// not count as inside Game; case is ignored and an empty base means the current directory.
    /// </summary>
    private static bool IsInsideDirectory(string baseDir, string fullPath)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        if (!Path.EndsInDirectorySeparator(root))
        {
            root += Path.DirectorySeparatorChar;
        }
        return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
