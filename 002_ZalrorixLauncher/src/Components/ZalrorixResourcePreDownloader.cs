/*
 * Pre-downloads a version's resource zip packages into per-version directories, resumes partial
 * ".tmp" files and persists progress through a cache loader and saver pair. Initialize must run
 * first: it builds a deduplicated file list from a new resource list or the stored cache,
 * validates it, then reconciles files already on disk to find finished ones and compute byte
 * totals. Download then walks the list in order, fetching each unfinished file to a temp path,
 * checking its size and hash, and moving it into place. Pause stops the active downloader and
 * waits for initialization and download before saving. A staged instance defers cache writes and
 * old-directory cleanup until Commit.
 */
using Zalrorix.Launcher.Components.Models;
using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Utilities;
using System.IO;

namespace Zalrorix.Launcher.Components;

public class ZalrorixResourcePreDownloader
{
    /// <summary>
    /// Called with the target directory of each file before it downloads; its result is compared
    /// with the space the download policy requires.
    /// </summary>
    public Func<string, long> FreeSpaceProvider { get; set; } = PathUtilities.GetFreeDiskSpace;
    private ILogger Logger { get; } = AppRuntime.CreateLogger<ZalrorixResourcePreDownloader>();

    /// <summary>
    /// Ordered by package type (Dll, Assets, ClientStatic, RawFile) and free of duplicate keys, so
    /// Download processes files in that order.
    /// </summary>
    private List<(ZalrorixResourceType Type, ZalrorixResourceZipInfo Info)> Files { get; } = [];
    /// <summary>
    /// Holds GetCompletedKey values compared case-insensitively; because Files has one entry per
    /// key, IsComplete can compare the two counts.
    /// </summary>
    private HashSet<string> CompletedFiles { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept so Pause can wait for a reconciliation that is still running.
    /// </summary>
    private Task InitializationTask { get; set; } = Task.CompletedTask;
    /// <summary>
    /// Starts completed, so Pause before any download does not block; Download swaps in its
    /// completion source task and completes it in its finally block.
    /// </summary>
    private Task DownloadTask { get; set; } = Task.CompletedTask;
    /// <summary>
    /// Serializes the start of a download against Pause, so a pause set between the checks and
    /// Downloader.Start cannot be missed.
    /// </summary>
    private object DownloadStateLock { get; } = new();
    public bool DownloadPaused { get; private set; }
    public bool DownloadError { get; private set; }
    public bool IsRunning { get; private set; }
    /// <summary>
    /// For example, 4 files with 4 completed keys gives true; before Initialize, DownloadList is
    /// null and this stays false.
    /// </summary>
    public bool IsComplete => DownloadList != null && CompletedFiles.Count == Files.Count;
    public long TotalSize { get; private set; }
    public long CurrentSize { get; private set; }
    public int CurrentSpeed { get; private set; }

    private ZalrorixDownloader? Downloader { get; set; }
    private ZalrorixResourceCache? DownloadList { get; set; }
    private Action<DownloadEventArgs>? DownloadProgressChanged { get; set; }
    private string PreDownloadRootDirectory { get; }
    private Func<ZalrorixResourceCache?> CacheLoader { get; }
    private Action<ZalrorixResourceCache> CacheSaver { get; }
    /// <summary>
    /// A staged instance starts uncommitted, and SaveCache writes nothing until Commit sets
    /// IsCommitted.
    /// </summary>
    private bool DeferPersistence { get; }
    private bool IsCommitted { get; set; }

    /// <summary>
    /// Reads and writes the pre-download list in the preference status cache and persists every
    /// change immediately.
    /// </summary>
    public ZalrorixResourcePreDownloader()
        : this(
            ResourceZipUtilities.PreDownloadRootDir,
            static () => AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList,
            static cache => AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList = cache)
    {
    }

    internal ZalrorixResourcePreDownloader(
        string preDownloadRootDirectory,
        Func<ZalrorixResourceCache?> cacheLoader,
        Action<ZalrorixResourceCache> cacheSaver,
        bool deferPersistence = false)
    {
        PreDownloadRootDirectory = preDownloadRootDirectory;
        CacheLoader = cacheLoader;
        CacheSaver = cacheSaver;
        DeferPersistence = deferPersistence;
        IsCommitted = !deferPersistence;
    }

    /// <summary>
    /// Uses the same store as the default constructor but defers persistence until Commit.
    /// </summary>
    internal static ZalrorixResourcePreDownloader CreateStaged() =>
        new(
            ResourceZipUtilities.PreDownloadRootDir,
            static () => AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList,
            static cache => AppRuntime.Preference.StatusCache.LatestPreDownloadResourceList = cache,
            true);

    /// <summary>
    /// Does nothing if already committed or never initialized; otherwise writes the current cache,
    /// then deletes every other version directory under the root.
    /// </summary>
    internal void Commit()
    {
        if (IsCommitted || DownloadList == null)
            return;

        IsCommitted = true;
        SaveCache();
        CleanOldVersionDirectories(DownloadList.ResourceCache.VersionKey);
    }

    /// <summary>
    /// Returns false when neither the argument nor the stored cache supplies a resource list;
    /// invalid lists throw before DownloadList changes.
    /// </summary>
    public async Task<bool> Initialize(ZalrorixResourceList? resourceList = null)
    {
        var cache = CacheLoader();
        if (resourceList != null)
        {
            // The new list is built and validated before the cache is touched, so a bad list
            // leaves the stored record unchanged.
            BuildFileList(resourceList);
            ValidateFileList();
            if (IsCommitted)
                CleanOldVersionDirectories(resourceList.VersionKey);

            // A staged instance always gets a new record so the stored one is not changed before
            // Commit; otherwise an equivalent stored record is kept and only its list is replaced.
            if (DeferPersistence
                || !ZalrorixResourceListIdentity.AreEquivalent(cache?.ResourceCache, resourceList))
            {
                cache = new ZalrorixResourceCache(resourceList);
            }
            else
            {
                cache.ResourceCache = resourceList;
            }

            if (IsCommitted)
                CacheSaver(cache);
        }
        else if (DeferPersistence && cache?.ResourceCache != null)
        {
            cache = new ZalrorixResourceCache(cache.ResourceCache);
        }

        DownloadList = cache;
        if (DownloadList?.ResourceCache == null)
            return false;

        // Rebuilt from DownloadList so a list loaded only from the cache is also expanded and
        // validated.
        BuildFileList(DownloadList.ResourceCache);
        ValidateFileList();
        // Negative sizes count as zero; for example, sizes 100 and 50 give a TotalSize of 150.
        TotalSize = Files.Sum(static file => Math.Max(0L, file.Info.Size));

        // Assigned before awaiting so a concurrent Pause sees and waits for this reconciliation.
        InitializationTask = ReconcileCache();
        await InitializationTask;
        Logger.LogInfo(
            $"Pre-download task initialized: version={DownloadList.ResourceCache.VersionKey}, " +
            $"assets={GetFileCount(DownloadList.ResourceCache.AssetsZip)}/{GetTotalSize(DownloadList.ResourceCache.AssetsZip)}, " +
            $"clientStatic={GetFileCount(DownloadList.ResourceCache.ClientStaticZip)}/{GetTotalSize(DownloadList.ResourceCache.ClientStaticZip)}, " +
            $"dll={GetFileCount(DownloadList.ResourceCache.DllZip)}/{GetTotalSize(DownloadList.ResourceCache.DllZip)}, " +
            $"rawFile={GetFileCount(DownloadList.ResourceCache.RawFileZip)}/{GetTotalSize(DownloadList.ResourceCache.RawFileZip)}, " +
            $"reused={CompletedFiles.Count}/{Files.Count}, bytes={CurrentSize}/{TotalSize}.");

        return true;
    }

    /// <summary>
    /// Returns at once if not initialized or already paused; failures are reported through onError
    /// rather than thrown.
    /// </summary>
    public async Task Download(Action<Exception> onError, Action<DownloadEventArgs>? onDownloadProgressChanged = null)
    {
        if (DownloadList == null)
            return;

        // Continuations run asynchronously so code awaiting DownloadTask in Pause does not run
        // inline inside this method's finally block.
        var completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (DownloadStateLock)
        {
            if (DownloadPaused)
                return;

            DownloadProgressChanged = onDownloadProgressChanged;
            DownloadError = false;
            CurrentSpeed = 0;
            DownloadTask = completionSource.Task;
            IsRunning = true;
        }

        try
        {
            foreach (var (type, info) in Files)
            {
                // Stops the loop after a pause or an error; completed files are skipped by key so
                // a restart resumes where it left off.
                if (DownloadPaused || DownloadError)
                    break;

                var completedKey = GetCompletedKey(type, info);
                if (CompletedFiles.Contains(completedKey))
                    continue;

                if (!Uri.TryCreate(info.Url, UriKind.Absolute, out _))
                {
                    Fail(new InvalidDataException("Invalid pre-download resource URL."), onError);
                    return;
                }

                var finalPath = GetPreDownloadFilePath(info, type);
                var tempPath = finalPath + ".tmp";
                var directory = Path.GetDirectoryName(finalPath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                var tempFile = new FileInfo(tempPath);
                // An existing temp file's length becomes the resume offset; for example, size 100
                // with 40 bytes on disk passes (100, 40) to the space policy.
                var startOffset = tempFile.Exists ? tempFile.Length : 0L;
                var requiredSpace = DownloadSpacePolicy.GetRequiredSpace(info.Size, startOffset);
                var availableSpace = FreeSpaceProvider(directory);

                if (requiredSpace > availableSpace)
                {
                    Fail(new InsufficientDiskSpaceException(requiredSpace, availableSpace, directory), onError);
                    return;
                }

                // Excludes this file's temp so its bytes are counted through ReceivedLength in the
                // progress callback, not twice.
                var baselineSize = CalculateStoredSize(tempPath);
                Downloader = new ZalrorixDownloader
                {
                    TimeOut = 5000
                };

                // The in-progress zip and offset are saved before starting so the persisted cache
                // reflects the file being fetched.
                info.DownloadPath = tempPath;
                DownloadList.CurrentZip = info;
                DownloadList.CurrentDownloadSize = startOffset;
                SaveCache();

                Downloader.Build(tempPath, info.Url, (_, args) =>
                {
                    // Progress is stored bytes of other files plus bytes received, clamped so it
                    // never exceeds TotalSize.
                    CurrentSize = ClampProgress(baselineSize + args.ReceivedLength);
                    CurrentSpeed = (int)args.BytesPerSecond;
                    DownloadList.CurrentDownloadSize = args.ReceivedLength;
                    DownloadProgressChanged?.Invoke(new DownloadEventArgs(TotalSize, CurrentSize, args.BytesPerSecond));
                }, 0L);

                if (DownloadPaused)
                    break;

                Exception? downloadException = null;
                Task downloadTask;
                // Rechecks pause and error under the lock so Pause cannot slip in between the
                // check and Start.
                lock (DownloadStateLock)
                {
                    if (DownloadPaused || DownloadError)
                        return;

                    // Download errors arrive through this callback and are handled after the await
                    // instead of being thrown.
                    downloadTask = Downloader.Start(exception => downloadException = exception);
                }
                await downloadTask;
                // On pause the partial temp file is left in place for a later resume.
                if (DownloadPaused)
                    break;
                if (downloadException != null)
                {
                    Fail(downloadException, onError);
                    return;
                }

                tempFile.Refresh();
                // Hash is not required here: a file of the right size without a listed hash is
                // accepted.
                if (!await IsFileValid(tempFile, info, false))
                {
                    DeleteFile(tempFile);
                    Fail(new IOException($"Pre-download resource validation failed: {tempPath}"), onError);
                    return;
                }
                if (DownloadPaused)
                    break;

                // Overwrites any existing final file, then recomputes CurrentSize from what is on
                // disk.
                File.Move(tempPath, finalPath, true);
                info.DownloadPath = finalPath;
                CompletedFiles.Add(completedKey);
                DownloadList.DownloadedZip.Add(info);
                DownloadList.CurrentZip = null;
                DownloadList.CurrentDownloadSize = 0f;
                CurrentSize = CalculateStoredSize();
                CurrentSpeed = 0;
                SaveCache();
                DownloadProgressChanged?.Invoke(new DownloadEventArgs(TotalSize, CurrentSize, 0f));
            }
        }
        catch (Exception exception)
        {
            Fail(exception, onError);
        }
        finally
        {
            // Always clears the running state and completes DownloadTask so Pause's awaits finish
            // even after errors.
            IsRunning = false;
            CurrentSpeed = 0;
            completionSource.TrySetResult(true);
        }
    }

    /// <summary>
    /// Sets DownloadPaused and stops the active downloader if there is one, then waits for
    /// initialization and the download loop before saving.
    /// </summary>
    public async Task Pause()
    {
        if (Downloader != null)
        {
            ZalrorixDownloader downloader;
            Task downloadTask;
            lock (DownloadStateLock)
            {
                DownloadPaused = true;
                CurrentSpeed = 0;
                downloader = Downloader;
                downloadTask = DownloadTask;
            }

            // Stops the downloader first so the awaited download task can finish; exceptions from
            // it are logged, not rethrown.
            await downloader.Stop();
            try
            {
                await downloadTask;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("预下载停止时发生异常: " + exception.Message);
            }
        }
        else
        {
            lock (DownloadStateLock)
            {
                DownloadPaused = true;
                CurrentSpeed = 0;
            }
        }

        try
        {
            await InitializationTask;
        }
        catch (Exception exception)
        {
            Logger.LogWarning("Cannot finish pre-download initialization before pausing: " + exception.Message);
        }

        // Waits for the download loop in the branch with no downloader, and after a stop; the
        // shown download loop completes this task in its finally block.
        await DownloadTask;
        SaveCache();
    }

    /// <summary>
    /// Speed is reported only for "downloading"; package versions are filled in only for "ready"
    /// when every file is complete.
    /// </summary>
    public PreDownloadResourceStatusEventArg CreateStatus(string status)
    {
        var result = new PreDownloadResourceStatusEventArg
        {
            Status = status,
            Speed = status == "downloading" ? CurrentSpeed : 0,
            CurrentSize = CurrentSize,
            TotalSize = TotalSize
        };

        if (status == "ready" && IsComplete)
        {
            var resourceList = DownloadList!.ResourceCache;
            result.AssetsVersion = resourceList.AssetsVersion;
            result.ClientStaticVersion = resourceList.ClientStaticVersion;
            result.DllVersion = resourceList.DllVersion;
            result.RawFileVersion = resourceList.RawFileVersion;
        }

        return result;
    }

    private void BuildFileList(ZalrorixResourceList resourceList)
    {
        // Cleared first so repeated Initialize calls do not accumulate entries.
        Files.Clear();
        var addedFiles = new Dictionary<string, ZalrorixResourceZipInfo>(StringComparer.OrdinalIgnoreCase);
        AddFiles(resourceList.DllZip, ZalrorixResourceType.Dll, addedFiles);
        AddFiles(resourceList.AssetsZip, ZalrorixResourceType.Assets, addedFiles);
        AddFiles(resourceList.ClientStaticZip, ZalrorixResourceType.ClientStatic, addedFiles);
        AddFiles(resourceList.RawFileZip, ZalrorixResourceType.RawFile, addedFiles);
    }

    private void AddFiles(
        IEnumerable<ZalrorixResourceZipInfo>? files,
        ZalrorixResourceType type,
        Dictionary<string, ZalrorixResourceZipInfo> addedFiles)
    {
        if (files == null)
            return;

        foreach (var file in files)
        {
            if (file == null)
                continue;

            // A repeat key with the same size and hash is skipped; the same key with a different
            // size or hash throws.
            var key = GetCompletedKey(type, file);
            if (addedFiles.TryGetValue(key, out var existing))
            {
                if (existing.Size != file.Size || !string.Equals(existing.Hash, file.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        $"Conflicting pre-download resource file: type={type}, file={ResourceZipUtilities.GetPreDownloadFileName(file)}.");
                }
                continue;
            }

            addedFiles.Add(key, file);
            Files.Add((type, file));
        }
    }

    private void ValidateFileList()
    {
        // Rejects negative sizes and any URL that is not absolute http or https.
        foreach (var (_, info) in Files)
        {
            if (info.Size < 0)
                throw new InvalidDataException($"Invalid pre-download resource size: {info.Size}");
            if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var url) ||
                (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            {
                throw new InvalidDataException("Invalid pre-download resource URL.");
            }

            ResourceZipUtilities.GetPreDownloadFileName(info);
        }
    }

    /// <summary>
    /// Rebuilds the completed set from disk: valid final files count as done, invalid ones are
    /// deleted, and temp files are kept, promoted or deleted.
    /// </summary>
    private async Task ReconcileCache()
    {
        CompletedFiles.Clear();
        DownloadList.DownloadedZip = [];
        DownloadList.CurrentZip = null;
        DownloadList.CurrentDownloadSize = 0f;

        foreach (var (type, info) in Files)
        {
            var finalPath = GetPreDownloadFilePath(info, type);
            var finalFile = new FileInfo(finalPath);
            if (finalFile.Exists)
            {
                if (await IsFileValid(finalFile, info, true))
                {
                    RecordCompleted(type, info, finalPath);
                    continue;
                }

                DeleteFile(finalFile);
            }

            var tempPath = finalPath + ".tmp";
            var tempFile = new FileInfo(tempPath);
            if (!tempFile.Exists)
            {
                Logger.LogInfo($"Pre-download file missing: type={type}, file={ResourceZipUtilities.GetPreDownloadFileName(info)}.");
                continue;
            }
            // Temp files without a listed hash are deleted because reuse requires hash
            // verification.
            if (string.IsNullOrWhiteSpace(info.Hash))
            {
                Logger.LogWarning("Pre-download temporary file has no hash and cannot be reused: " + tempFile.FullName + ".");
                DeleteFile(tempFile);
                continue;
            }
            // Oversized temp files are deleted; shorter ones stay for resume; exact-size ones are
            // verified and moved into place.
            if (tempFile.Length > info.Size)
            {
                DeleteFile(tempFile);
                continue;
            }

            if (tempFile.Length == info.Size)
            {
                if (await IsFileValid(tempFile, info, true))
                {
                    var directory = Path.GetDirectoryName(finalPath);
                    if (!string.IsNullOrWhiteSpace(directory))
                        Directory.CreateDirectory(directory);

                    File.Move(tempPath, finalPath, true);
                    RecordCompleted(type, info, finalPath);
                }
                else
                {
                    DeleteFile(tempFile);
                }
            }
        }

        CurrentSize = CalculateStoredSize();
        CurrentSpeed = 0;
        SaveCache();
    }

    private void RecordCompleted(ZalrorixResourceType type, ZalrorixResourceZipInfo info, string finalPath)
    {
        info.DownloadPath = finalPath;
        CompletedFiles.Add(GetCompletedKey(type, info));
        DownloadList!.DownloadedZip.Add(info);
    }

    /// <summary>
    /// Checks existence, exact size, then the hash from HashUtilities.GetTailMD5Async with 2048,
    /// compared case-insensitively; a missing listed hash passes only when requireHashForReuse is
    /// false.
    /// </summary>
    private async Task<bool> IsFileValid(FileInfo file, ZalrorixResourceZipInfo info, bool requireHashForReuse)
    {
        file.Refresh();
        if (!file.Exists)
            return false;

        if (file.Length != info.Size)
        {
            Logger.LogWarning($"Invalid pre-download file size: {file.FullName}. Expected {info.Size}, actual {file.Length}");
            return false;
        }

        if (string.IsNullOrWhiteSpace(info.Hash))
        {
            Logger.LogWarning(
                $"Pre-download file has no hash and cannot be verified: {file.FullName}. Reuse: {!requireHashForReuse}.");
            return !requireHashForReuse;
        }

        var hash = await HashUtilities.GetTailMD5Async(file, 2048);
        if (!string.Equals(hash, info.Hash, StringComparison.OrdinalIgnoreCase))
        {
            Logger.LogWarning($"Invalid pre-download file hash: {file.FullName}. Expected {info.Hash}, actual {hash}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Final files count their listed size (or real length if the size is 0); temp files count up
    /// to their listed size. For example, a final file of 100 plus a 60-byte temp for a 50-byte
    /// entry gives 150.
    /// </summary>
    private long CalculateStoredSize(string? excludedTempPath = null)
    {
        long size = 0;
        foreach (var (type, info) in Files)
        {
            var finalPath = GetPreDownloadFilePath(info, type);
            var finalFile = new FileInfo(finalPath);
            if (finalFile.Exists)
            {
                size += info.Size > 0 ? info.Size : finalFile.Length;
                continue;
            }

            var tempPath = finalPath + ".tmp";
            if (string.Equals(tempPath, excludedTempPath, StringComparison.OrdinalIgnoreCase))
                continue;
            var tempFile = new FileInfo(tempPath);
            if (tempFile.Exists)
                size += info.Size > 0 ? Math.Min(info.Size, tempFile.Length) : tempFile.Length;
        }
        return ClampProgress(size);
    }

    /// <summary>
    /// For example, TotalSize 1000 and size 1200 gives 1000; with TotalSize 0, a negative size
    /// becomes 0.
    /// </summary>
    private long ClampProgress(long size) =>
        TotalSize <= 0 ? Math.Max(0L, size) : Math.Min(TotalSize, size);

    /// <summary>
    /// Keys combine type and file name, such as "Dll:" followed by the name, so the same name in
    /// two package types stays distinct.
    /// </summary>
    private string GetCompletedKey(ZalrorixResourceType type, ZalrorixResourceZipInfo info) =>
        $"{type}:{ResourceZipUtilities.GetPreDownloadFileName(info)}";

    /// <summary>
    /// Every subdirectory except the current version key is deleted recursively; each failure is
    /// logged and the loop continues.
    /// </summary>
    private void CleanOldVersionDirectories(string currentVersionKey)
    {
        var rootDirectory = new DirectoryInfo(PreDownloadRootDirectory);
        if (!rootDirectory.Exists)
            return;

        foreach (var directory in rootDirectory.GetDirectories())
        {
            if (string.Equals(directory.Name, currentVersionKey, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                directory.Delete(true);
                Logger.LogInfo($"Deleted old pre-download directory: {directory.FullName}");
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"Cannot delete old pre-download directory: {directory.FullName}. {exception.Message}");
            }
        }
    }

    private void Fail(Exception exception, Action<Exception>? onError)
    {
        // Sets the error flag that stops the download loop before logging and notifying the
        // caller.
        DownloadError = true;
        CurrentSpeed = 0;
        Logger.LogError(exception.Message);
        onError?.Invoke(exception);
    }

    /// <summary>
    /// Deletion failures are logged only, so callers continue even if the file remains.
    /// </summary>
    private void DeleteFile(FileInfo file)
    {
        try
        {
            file.Delete();
        }
        catch (Exception exception)
        {
            Logger.LogWarning($"Cannot delete invalid pre-download file: {file.FullName}. {exception.Message}");
        }
    }

    /// <summary>
    /// No-op for an uncommitted staged instance or before initialization.
    /// </summary>
    private void SaveCache()
    {
        if (IsCommitted && DownloadList != null)
            CacheSaver(DownloadList);
    }

    /// <summary>
    /// Layout is root, version key, "downloads", package name, file name; requires DownloadList to
    /// be set.
    /// </summary>
    private string GetPreDownloadFilePath(ZalrorixResourceZipInfo info, ZalrorixResourceType type) =>
        Path.Combine(
            PreDownloadRootDirectory,
            DownloadList!.ResourceCache.VersionKey,
            "downloads",
            ResourceZipUtilities.GetPackageName(type),
            ResourceZipUtilities.GetPreDownloadFileName(info));

    private static int GetFileCount(IReadOnlyCollection<ZalrorixResourceZipInfo>? files) =>
        files?.Count ?? 0;

    /// <summary>
    /// Null entries are skipped; used only for the initialization log line.
    /// </summary>
    private static long GetTotalSize(IEnumerable<ZalrorixResourceZipInfo>? files) =>
        files?.Where(static info => info != null).Sum(static info => info.Size) ?? 0;
}
