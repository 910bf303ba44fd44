/*
 * Downloads four groups of resource zips (Dll, Assets, ClientStatic, RawFile) in that fixed order,
 * checks each one by exact size and an archive test, and unzips it into the group's unzip
 * directory. There are two modes. With ExtractWhileDownloading, each validated zip is queued on a
 * serial extraction chain and deleted once it has been extracted. Otherwise zips are recorded and
 * kept, and a separate Unzip pass extracts them. Load fills the lists, TotalSize and callbacks
 * that the later calls read. The DownloadPaused and DownloadError flags are checked between steps
 * to stop the work, and ResourceStateLock guards the shared download list, progress map, pending
 * count and task references.
 */
using ICSharpCode.SharpZipLib.Zip;
using Zalrorix.Launcher.Components.Models;
using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Components;

public class ZalrorixResourceDownloader
{
    /// <summary>
    /// When true, each zip is queued for extraction and then deleted as soon as it downloads and
    /// validates. When false, zips are recorded in the download list and left on disk for Unzip.
    /// </summary>
    public bool ExtractWhileDownloading { get; set; } = true;

    /// <summary>
    /// Every disk-space check passes the target directory to this delegate and compares the
    /// returned byte count with the space it needs.
    /// </summary>
    public Func<string, long> FreeSpaceProvider { get; set; } = PathUtilities.GetFreeDiskSpace;

    /// <summary>
    /// Caps how many queued extractions may be pending before the download loop waits. Zero or a
    /// negative value turns the wait off.
    /// </summary>
    public int MaxPendingExtractions { get; set; } = 2;
    
    private List<ZalrorixResourceZipInfo> DllZip { get; set; } = new();
    private List<ZalrorixResourceZipInfo> AssetsZip { get; set; } = new();
    private List<ZalrorixResourceZipInfo> ClientStaticZip { get; set; } = new();
    private List<ZalrorixResourceZipInfo> RawFileZip { get; set; } = new();
    private ILogger Logger { get; } = AppRuntime.CreateLogger<ZalrorixResourceDownloader>();
    /// <summary>
    /// Maps a zip's marker name to its finished share of overall extraction progress on a 0–100
    /// scale. For example, a zip worth 25% of TotalSize that is half extracted stores 12.5.
    /// </summary>
    private Dictionary<string, float> ZipProgresses { get; } = new();
    private object ResourceStateLock { get; } = new();
    /// <summary>
    /// Counts extractions that are queued but not yet finished. It is incremented when a zip is
    /// queued and decremented in that continuation's finally block, always under ResourceStateLock.
    /// </summary>
    private int PendingExtractions;
    /// <summary>
    /// Tail of the serial extraction chain. Each queued zip continues from it, so zips are
    /// extracted one at a time in queue order.
    /// </summary>
    private Task ExtractChain { get; set; } = Task.CompletedTask;
    /// <summary>
    /// The running DownloadAll task, kept so that Pause can await it.
    /// </summary>
    private Task DownloadTask { get; set; } = Task.CompletedTask;
    private Action<DownloadEventArgs>? DownloadProgressChanged;
    private Action<float>? ZipProgressChanged;

    public bool DownloadPaused { get; private set; }

    public bool DownloadError { get; private set; }

    /// <summary>
    /// Derived only from the two flags, so it is also true before any download has run.
    /// </summary>
    public bool Finished => !DownloadPaused && !DownloadError;

    private long TotalSize { get; set; }

    private long ReceivedSize { get; set; }

    private float CurrentZipProgress { get; set; }

    private ZalrorixDownloader Downloader { get; set; }

    private ZalrorixResourceCache DownloadList { get; set; }

    /// <summary>
    /// The settings are read even when no resource list is cached. In that case the method returns
    /// early, and the previous lists, totals and callbacks stay in place.
    /// </summary>
    public void Load(Action<DownloadEventArgs>? onDownloadProgressChanged, Action<float>? onZipProgressChanged)
    {
        DownloadList = AppRuntime.Preference.StatusCache.LatestResourceList;
        ExtractWhileDownloading = AppRuntime.Preference.LauncherSettings.ExtractWhileDownloading;
        MaxPendingExtractions = AppRuntime.Preference.LauncherSettings.MaxPendingExtractions;
        if (DownloadList == null)
            return;

        DllZip = DownloadList.ResourceCache.DllZip.ToList();
        AssetsZip = DownloadList.ResourceCache.AssetsZip.ToList();
        ClientStaticZip = DownloadList.ResourceCache.ClientStaticZip.ToList();
        RawFileZip = DownloadList.ResourceCache.RawFileZip.ToList();

        // TotalSize is the sum of every zip size across the four groups. For example, zips of 100
        // and 300 bytes give 400, which is the denominator of every progress percentage.
        long totalSize = 0;
        totalSize += DllZip.Sum(p => p.Size);
        totalSize += AssetsZip.Sum(p => p.Size);
        totalSize += ClientStaticZip.Sum(p => p.Size);
        totalSize += RawFileZip.Sum(p => p.Size);

        Logger.LogInfo(
            $"Dll: {DllZip.Count}, Assets: {AssetsZip.Count}, ClientStatic: {ClientStaticZip.Count}, RawFile: {RawFileZip.Count}");
        Logger.LogInfo($"Total Size: {totalSize}");

        TotalSize = totalSize;
        ReceivedSize = 0;
        CurrentZipProgress = 0;
        ZipProgresses.Clear();
        ExtractChain = Task.CompletedTask;
        PendingExtractions = 0;
        
        DownloadProgressChanged = onDownloadProgressChanged;
        ZipProgressChanged = onZipProgressChanged;
    }

    /// <summary>
    /// Resets the flags, progress and extraction chain, then runs DownloadAll. The task is stored
    /// under the lock so that Pause can find it and await it.
    /// </summary>
    public async Task Download(Action<Exception>? onError)
    {
        DownloadPaused = false;
        DownloadError = false;
        ZipProgresses.Clear();
        ExtractChain = Task.CompletedTask;
        PendingExtractions = 0;

        var downloadTask = DownloadAll(onError);
        lock (ResourceStateLock)
        {
            DownloadTask = downloadTask;
        }

        try
        {
            await downloadTask;
        }
        finally
        {
            lock (ResourceStateLock)
            {
                // Clears the field only if it still holds this call's task, so a newer Download's
                // task is not overwritten.
                if (ReferenceEquals(DownloadTask, downloadTask))
                    DownloadTask = Task.CompletedTask;
            }
        }
    }

    /// <summary>
    /// Sets the pause flag first so the download loops break at their next check. It then stops the
    /// current downloader, waits for the download task, and waits for the queued extractions.
    /// </summary>
    public async Task Pause()
    {
        Task downloadTask;
        ZalrorixDownloader? downloader;

        lock (ResourceStateLock)
        {
            DownloadPaused = true;
            downloader = Downloader;
            downloadTask = DownloadTask;
        }

        if (downloader != null)
            await downloader.Stop();

        try
        {
            // A failed download task is only logged here; the error is not rethrown to the caller
            // of Pause.
            await downloadTask;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Resource download stopped with an error: " + ex.Message);
        }

        await WaitForExtractChain(null);
    }

    /// <summary>
    /// Deletes each group's download directory recursively. A failure is logged per group and does
    /// not stop the remaining groups.
    /// </summary>
    public void Clean()
    {
        CleanInternal(ZalrorixResourceType.Assets);
        CleanInternal(ZalrorixResourceType.ClientStatic);
        CleanInternal(ZalrorixResourceType.Dll);
        CleanInternal(ZalrorixResourceType.RawFile);
    }

    private void CleanInternal(ZalrorixResourceType type)
    {
        var downloadPath = ResourceZipUtilities.GetDownloadDirectory(type);
        if (downloadPath != null && Directory.Exists(downloadPath))
            try
            {
                Directory.Delete(downloadPath, true);
            }
            catch (Exception ex)
            {
                Logger.LogError("Cannot clean download path: " + downloadPath + ". " + ex.Message);
            }
    }

    /// <summary>
    /// In extract-while-downloading mode the work is already queued, so this only waits for the
    /// chain and reports 100 when no error occurred. Otherwise the groups are extracted in order,
    /// and the next group is skipped once DownloadError is set.
    /// </summary>
    public async Task Unzip(Action<Exception>? onError)
    {
        if (ExtractWhileDownloading)
        {
            await WaitForExtractChain(onError);
            if (!DownloadError)
                ZipProgressChanged?.Invoke(100);
            return;
        }

        await UnzipInternal(DllZip, ZalrorixResourceType.Dll, onError);
        if (DownloadError)
            return;

        await UnzipInternal(AssetsZip, ZalrorixResourceType.Assets, onError);
        if (DownloadError)
            return;

        await UnzipInternal(ClientStaticZip, ZalrorixResourceType.ClientStatic, onError);
        if (DownloadError)
            return;

        await UnzipInternal(RawFileZip, ZalrorixResourceType.RawFile, onError);
        ZipProgressChanged?.Invoke(100);
    }

    /// <summary>
    /// Copies the four versions from the loaded resource list, plus AppEnv, into the installed
    /// version object and saves it to the version file. It needs Load to have set DownloadList.
    /// </summary>
    public ZalrorixResourceVersion WriteVersion()
    {
        var version = AppRuntime.Preference.InstalledResourceVersion;
        version.ClientStaticVersion = DownloadList.ResourceCache.ClientStaticVersion.ToString();
        version.AssetsVersion = DownloadList.ResourceCache.AssetsVersion.ToString();
        version.DllVersion = DownloadList.ResourceCache.DllVersion.ToString();
        version.RawFileVersion = DownloadList.ResourceCache.RawFileVersion.ToString();
        version.AppEnv = AppRuntime.Preference.InstalledAppInfo.AppEnv;
        version.Save(ResourceZipUtilities.VersionFilePath);
        return version;
    }

    /// <summary>
    /// Extracts a group's kept zips one by one. Each zip needs free space of twice its size at the
    /// unzip path; for example, a 500 MB zip needs 1000 MB. Any failure sets DownloadError, calls
    /// onError and skips the rest of the group.
    /// </summary>
    private async Task UnzipInternal(
        List<ZalrorixResourceZipInfo> files, ZalrorixResourceType type, Action<Exception>? onError)
    {
        var downloadPath = ResourceZipUtilities.GetDownloadDirectory(type);
        var unzipPath = ResourceZipUtilities.GetUnzipDirectory(type);
        foreach (var info in files)
        {
            var requiredSpace = info.Size * 2;
            var freeSpace = FreeSpaceProvider(unzipPath);
            if (freeSpace < requiredSpace)
            {
                DownloadError = true;
                var ex = new InsufficientDiskSpaceException(requiredSpace, freeSpace, unzipPath);
                Logger.LogError(ex.Message);
                onError?.Invoke(ex);
                return;
            }

            // The zip's share of overall progress. For example, a size of 50 with a TotalSize of
            // 200 gives 25.
            var percentage = (float)((double)info.Size / TotalSize) * 100;
            var zipPath = Path.Combine(downloadPath, info.GetFileName());
            // The kept zip is checked again before unzipping. A bad file is deleted and its record
            // removed inside the check.
            if (!await IsDownloadedZipValid(info, zipPath, type))
            {
                var ex = new IOException("Resource zip validation failed before unzip: " + zipPath);
                DownloadError = true;
                Logger.LogError(ex.Message);
                onError?.Invoke(ex);
                return;
            }

            var unzipper = new ZalrorixUnzipper();
            // Set by the error callback so the loop can stop after the awaited unzip returns.
            Exception? unzipError = null;
            await unzipper.Unzip(
                zipPath, unzipPath,
                progress => { ReportZipProgress(info, progress, percentage); },
                e =>
                {
                    unzipError = e;
                    DownloadError = true;
                    Logger.LogError($"Error when unzip {type} zip: {info.Url}. {e.Message}");
                    onError?.Invoke(e);
                });
            if (unzipError != null)
                return;

            // The marker is written before progress is reported as complete for this zip.
            await WriteMarker(info, type);
            ReportZipProgress(info, 1, percentage);
        }
    }

    /// <summary>
    /// The marker is an empty file named by the zip's marker name in the group's marker directory;
    /// only its presence carries meaning.
    /// </summary>
    private async Task WriteMarker(ZalrorixResourceZipInfo resourceZip, ZalrorixResourceType type)
    {
        var path = Path.Combine(
            ResourceZipUtilities.GetMarkerDirectory(type), resourceZip.GetMarkerName());
        await File.WriteAllTextAsync(path, string.Empty);
    }

    /// <summary>
    /// For each zip, this decides whether to skip it, reuse the file on disk, or download it.
    /// ReceivedSize grows by the zip's size for every zip that is skipped or completed, so byte
    /// progress counts them. It returns at once if already paused or errored.
    /// </summary>
    private async Task DownloadInternal(
        List<ZalrorixResourceZipInfo> files, ZalrorixResourceType type, Action<Exception>? onError)
    {
        if (DownloadPaused || DownloadError)
            return;

        // A new downloader with a 5000 timeout is created for each group. It is kept in the field
        // so Pause can stop it.
        Downloader = new ZalrorixDownloader { TimeOut = 5000 };
        var downloadPath = ResourceZipUtilities.GetDownloadDirectory(type);
        foreach (var info in files)
        {
            if (DownloadPaused || DownloadError)
                break;

            var path = Path.Combine(downloadPath, info.GetFileName());
            var fi = new FileInfo(path);

            if (IsZipRecorded(info))
            {
                // In extract mode a recorded zip has already been extracted and deleted, so the
                // record is trusted and its progress is reported as full.
                if (ExtractWhileDownloading)
                {
                    ReceivedSize += info.Size;
                    ReportZipProgress(info, 1, GetZipPercentage(info));
                    continue;
                }

                // In keep mode the recorded file is checked again. If it fails, the check deletes
                // the file and the record, and the code falls through to download it again.
                if (await IsDownloadedZipValid(info, path, type))
                {
                    ReceivedSize += info.Size;
                    continue;
                }
            }

            // Refreshed because the check above may have deleted the file.
            fi.Refresh();
            if (fi.Exists && fi.Length == info.Size)
            {
                if (await IsDownloadedZipValid(info, path, type))
                {
                    // A complete, valid file left from an earlier run is reused: it is queued for
                    // extraction or recorded without being downloaded.
                    if (ExtractWhileDownloading)
                        QueueExtractAndDelete(info, type, path, onError);
                    else
                        RecordZip(info);
                    ReceivedSize += info.Size;
                    continue;
                }

                // A failed check usually deletes the file, so the byte count below is read again.
                fi.Refresh();
            }

            // The bytes already on disk are used only for the space requirement and the log
            // message.
            long already = fi.Exists ? fi.Length : 0;

            if (ExtractWhileDownloading)
            {
                // Waits until fewer than MaxPendingExtractions zips are pending, so downloaded
                // zips do not pile up on disk. The flags are checked again after the wait because
                // it can end on pause or error.
                await WaitForExtractionSlot();
                if (DownloadError || DownloadPaused)
                    break;

                fi.Refresh();
                already = fi.Exists ? fi.Length : 0;
                // DownloadSpacePolicy computes the space needed from the zip size and the bytes
                // already present.
                var downloadRequiredSpace = DownloadSpacePolicy.GetRequiredSpace(info.Size, already);
                var extractFreeSpace = FreeSpaceProvider(downloadPath);
                if (extractFreeSpace < downloadRequiredSpace)
                {
                    DownloadError = true;
                    var ex = new InsufficientDiskSpaceException(
                        downloadRequiredSpace, extractFreeSpace, downloadPath);
                    Logger.LogError(ex.Message);
                    onError?.Invoke(ex);
                    return;
                }

                await DownloadZip(info, type, path, already, onError);
                if (DownloadError || DownloadPaused)
                    break;
                if (!await ValidateDownloadedZip(info, path, type, onError))
                    break;

                // Counted as received before extraction; extraction progress is reported
                // separately through ZipProgressChanged.
                ReceivedSize += info.Size;
                QueueExtractAndDelete(info, type, path, onError);
                // Queued extractions never set CurrentZip, so it is cleared as soon as the zip is
                // queued.
                ClearCurrentZip();
                continue;
            }

            var requiredSpace = DownloadSpacePolicy.GetRequiredSpace(info.Size, already);
            var freeSpace = FreeSpaceProvider(downloadPath);
            if (freeSpace < requiredSpace)
            {
                DownloadError = true;
                var ex = new InsufficientDiskSpaceException(requiredSpace, freeSpace, downloadPath);
                Logger.LogError(ex.Message);
                onError?.Invoke(ex);
                return;
            }

            await DownloadZip(info, type, path, already, onError);
            if (DownloadError || DownloadPaused)
                break;

            if (!await ValidateDownloadedZip(info, path, type, onError))
                break;

            ReceivedSize += info.Size;
            RecordZip(info);
            ClearCurrentZip();
        }
    }

    /// <summary>
    /// The groups run in a fixed order. Once one group pauses or fails, each later DownloadInternal
    /// returns immediately.
    /// </summary>
    private async Task DownloadAll(Action<Exception>? onError)
    {
        await DownloadInternal(DllZip, ZalrorixResourceType.Dll, onError);
        await DownloadInternal(AssetsZip, ZalrorixResourceType.Assets, onError);
        await DownloadInternal(ClientStaticZip, ZalrorixResourceType.ClientStatic, onError);
        await DownloadInternal(RawFileZip, ZalrorixResourceType.RawFile, onError);
    }

    private async Task DownloadZip(
        ZalrorixResourceZipInfo info, ZalrorixResourceType type, string path, long alreadyDownloaded, Action<Exception>? onError)
    {
        Logger.LogInfo($"Start downloading {type} zip: {info.Url}, size: {SizeUtilities.ConvertSizeToString(info.Size)}, already downloaded: {SizeUtilities.ConvertSizeToString(alreadyDownloaded)}");

        // The progress callback reports cumulative bytes as ReceivedSize plus the current zip's
        // received length. For example, 300 bytes of earlier zips plus 40 of this one reports 340
        // of TotalSize.
        Downloader.Build(path, info.Url, (l, args) =>
        {
            DownloadList.CurrentDownloadSize = args.ReceivedLength;
            DownloadProgressChanged?.Invoke(new DownloadEventArgs(
                TotalSize, ReceivedSize + args.ReceivedLength, args.BytesPerSecond));
        }, 0);
        SetCurrentZip(info, path);

        Task downloadTask;
        // The flag check and Start happen under the lock that Pause also takes. Either Pause sets
        // the flag before this check and nothing starts, or it reads the downloader after Start so
        // its Stop applies.
        lock (ResourceStateLock)
        {
            if (DownloadPaused || DownloadError)
                return;

            downloadTask = Downloader.Start(e =>
            {
                Logger.LogError($"Error when download {type} zip: {info.Url}. {e.Message}");
                onError?.Invoke(e);
                // A cancellation is treated as a pause; any other error sets DownloadError.
                if (e is OperationCanceledException)
                    DownloadPaused = true;
                else
                    DownloadError = true;
            });
        }

        await downloadTask;
    }

    /// <summary>
    /// Increments the pending count and appends an extraction to the chain on the default
    /// scheduler. Unwrap makes ExtractChain complete when the async body finishes, not when the
    /// outer continuation returns. The zip is deleted only after an extraction that ended without
    /// error.
    /// </summary>
    private void QueueExtractAndDelete(
        ZalrorixResourceZipInfo info, ZalrorixResourceType type, string path, Action<Exception>? onError)
    {
        lock (ResourceStateLock)
        {
            PendingExtractions++;
            ExtractChain = ExtractChain.ContinueWith(async previous =>
            {
                try
                {
                    // An earlier extraction's failure is passed on, so the chain ends faulted.
                    await previous;
                    // Once an error is flagged, later queued zips are skipped but still decrement
                    // the pending count in finally.
                    if (DownloadError)
                        return;

                    await UnzipDownloadedZip(info, type, path, onError, false);
                    if (!DownloadError)
                        DeleteZipFile(path);
                }
                finally
                {
                    lock (ResourceStateLock)
                    {
                        PendingExtractions--;
                    }
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Polls the pending count every 100 ms. It returns when a slot is free or when a pause or
    /// error stops the loop.
    /// </summary>
    private async Task WaitForExtractionSlot()
    {
        if (MaxPendingExtractions <= 0)
            return;

        while (!DownloadError && !DownloadPaused)
        {
            int pending;
            lock (ResourceStateLock)
            {
                pending = PendingExtractions;
            }

            if (pending < MaxPendingExtractions)
                return;

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Takes the current chain tail under the lock. A faulted chain sets DownloadError and is
    /// reported instead of being thrown.
    /// </summary>
    private async Task WaitForExtractChain(Action<Exception>? onError)
    {
        Task extractChain;
        lock (ResourceStateLock)
        {
            extractChain = ExtractChain;
        }

        try
        {
            await extractChain;
        }
        catch (Exception ex)
        {
            DownloadError = true;
            Logger.LogError("Error when waiting extract chain: " + ex.Message);
            onError?.Invoke(ex);
        }
    }

    /// <summary>
    /// A delete failure is only logged as a warning, and the zip stays on disk.
    /// </summary>
    private void DeleteZipFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                Logger.LogInfo("Deleted extracted zip: " + path);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Cannot delete extracted zip: " + path + ". " + ex.Message);
        }
    }

    /// <summary>
    /// Validates the zip, then requires free space equal to its size at the unzip path, unzips it
    /// and finishes it. Callers from the chain pass updateCurrentZip false, which leaves CurrentZip
    /// untouched.
    /// </summary>
    private async Task UnzipDownloadedZip(
        ZalrorixResourceZipInfo info, ZalrorixResourceType type, string path, Action<Exception>? onError,
        bool updateCurrentZip = true)
    {
        if (!await ValidateDownloadedZip(info, path, type, onError, " before unzip"))
            return;

        var unzipPath = ResourceZipUtilities.GetUnzipDirectory(type);
        var requiredSpace = info.Size;
        var freeSpace = FreeSpaceProvider(unzipPath);
        if (freeSpace < requiredSpace)
        {
            DownloadError = true;
            var ex = new InsufficientDiskSpaceException(requiredSpace, freeSpace, unzipPath);
            Logger.LogError(ex.Message);
            onError?.Invoke(ex);
            return;
        }

        Logger.LogInfo($"Start extracting existing {type} zip: {info.Url}, size: {SizeUtilities.ConvertSizeToString(info.Size)}");
        if (updateCurrentZip)
            SetCurrentZip(info, path);

        var percentage = GetZipPercentage(info);
        var unzipper = new ZalrorixUnzipper();
        Exception? unzipError = null;
        await unzipper.Unzip(
            path, unzipPath,
            progress => ReportZipProgress(info, progress, percentage),
            e =>
            {
                unzipError = e;
                DownloadError = true;
                Logger.LogError($"Error when unzip existing {type} zip: {info.Url}. {e.Message}");
                onError?.Invoke(e);
            });
        if (unzipError != null)
            return;

        await FinishZip(info, type, percentage, updateCurrentZip);
    }

    /// <summary>
    /// Order: write the marker, report full progress, record the zip in the list, and optionally
    /// clear CurrentZip.
    /// </summary>
    private async Task FinishZip(ZalrorixResourceZipInfo info, ZalrorixResourceType type, float percentage, bool clearCurrentZip = true)
    {
        await WriteMarker(info, type);
        ReportZipProgress(info, 1, percentage);
        RecordZip(info);
        if (clearCurrentZip)
            ClearCurrentZip();
    }

    /// <summary>
    /// Same formula as in UnzipInternal. For example, 50 of 200 gives 25.
    /// </summary>
    private float GetZipPercentage(ZalrorixResourceZipInfo info)
    {
        return (float)((double)info.Size / TotalSize) * 100;
    }

    /// <summary>
    /// Each report overwrites the zip's entry, so repeated reports for one zip replace its value
    /// instead of adding to it. The callback gets the sum capped at 100; for example, entries of 30
    /// and 45 report 75.
    /// </summary>
    private void ReportZipProgress(ZalrorixResourceZipInfo info, float progress, float percentage)
    {
        var markerName = info.GetMarkerName();
        float currentZipProgress;
        lock (ResourceStateLock)
        {
            ZipProgresses[markerName] = progress * percentage;
            currentZipProgress = ZipProgresses.Values.Sum();
            CurrentZipProgress = currentZipProgress;
        }

        ZipProgressChanged?.Invoke(Math.Min(currentZipProgress, 100));
    }

    /// <summary>
    /// A record matches only when Url, Size and Hash are all equal.
    /// </summary>
    private bool IsZipRecorded(ZalrorixResourceZipInfo info)
    {
        lock (ResourceStateLock)
        {
            return DownloadList.DownloadedZip.Any(d =>
                d.Url == info.Url &&
                d.Size == info.Size &&
                d.Hash == info.Hash);
        }
    }

    /// <summary>
    /// Adds the zip only when no matching record exists, which avoids duplicates. The list is then
    /// assigned back to the status cache.
    /// </summary>
    private void RecordZip(ZalrorixResourceZipInfo info)
    {
        lock (ResourceStateLock)
        {
            if (!DownloadList.DownloadedZip.Any(d =>
                    d.Url == info.Url &&
                    d.Size == info.Size &&
                    d.Hash == info.Hash))
                DownloadList.RecordZip(info);
            AppRuntime.Preference.StatusCache.LatestResourceList = DownloadList;
        }
    }

    /// <summary>
    /// Stores the path on the zip info and resets the current download size before marking the zip
    /// as current.
    /// </summary>
    private void SetCurrentZip(ZalrorixResourceZipInfo info, string path)
    {
        info.DownloadPath = path;
        lock (ResourceStateLock)
        {
            DownloadList.CurrentZip = info;
            DownloadList.CurrentDownloadSize = 0;
            AppRuntime.Preference.StatusCache.LatestResourceList = DownloadList;
        }
    }

    private void ClearCurrentZip()
    {
        lock (ResourceStateLock)
        {
            DownloadList.CurrentZip = null;
            DownloadList.CurrentDownloadSize = 0;
            AppRuntime.Preference.StatusCache.LatestResourceList = DownloadList;
        }
    }

    /// <summary>
    /// Wraps IsDownloadedZipValid. On failure it sets DownloadError and reports an IOException
    /// whose message includes the optional context text.
    /// </summary>
    private async Task<bool> ValidateDownloadedZip(
        ZalrorixResourceZipInfo info, string path, ZalrorixResourceType type, Action<Exception>? onError,
        string context = "")
    {
        if (await IsDownloadedZipValid(info, path, type))
            return true;

        var ex = new IOException("Resource zip validation failed" + context + ": " + path);
        DownloadError = true;
        Logger.LogError(ex.Message);
        onError?.Invoke(ex);
        return false;
    }

    /// <summary>
    /// Runs three checks in order: the file exists, its length equals the expected size, and the
    /// archive test passes. A missing file only removes the record; a wrong size or a broken
    /// archive also deletes the file.
    /// </summary>
    private async Task<bool> IsDownloadedZipValid(ZalrorixResourceZipInfo info, string path, ZalrorixResourceType type)
    {
        var fileInfo = new FileInfo(path);
        if (!fileInfo.Exists)
        {
            RemoveDownloadedRecord(info);
            return false;
        }

        if (fileInfo.Length != info.Size)
        {
            Logger.LogWarning(
                $"Invalid {type} zip size: {path}. Expected {info.Size}, actual {fileInfo.Length}");
            DeleteInvalidZip(fileInfo);
            RemoveDownloadedRecord(info);
            return false;
        }

        if (!await IsZipArchiveValid(fileInfo))
        {
            Logger.LogWarning($"Invalid {type} zip archive: {path}");
            DeleteInvalidZip(fileInfo);
            RemoveDownloadedRecord(info);
            return false;
        }

        return true;
    }

    private async Task<bool> IsZipArchiveValid(FileInfo fileInfo)
    {
        // Runs on the thread pool. TestArchive(true) tests entry data as well as headers, and any
        // exception counts as invalid.
        return await Task.Run(() =>
        {
            try
            {
                using var stream = File.OpenRead(fileInfo.FullName);
                using var zip = new ZipFile(stream);
                return zip.TestArchive(true);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Zip archive validation failed: " + fileInfo.FullName + ". " + ex.Message);
                return false;
            }
        });
    }

    private void RemoveDownloadedRecord(ZalrorixResourceZipInfo info)
    {
        lock (ResourceStateLock)
        {
            // Removes every record matching Url, Size and Hash, then writes the list back to the
            // status cache.
            DownloadList.DownloadedZip.RemoveAll(d =>
                d.Url == info.Url &&
                d.Size == info.Size &&
                d.Hash == info.Hash);
            AppRuntime.Preference.StatusCache.LatestResourceList = DownloadList;
        }
    }

    /// <summary>
    /// A delete failure is only logged, so a bad file can remain on disk.
    /// </summary>
    private void DeleteInvalidZip(FileInfo fileInfo)
    {
        try
        {
            fileInfo.Delete();
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Cannot delete invalid zip: " + fileInfo.FullName + ". " + ex.Message);
        }
    }
}
