/*
 * Downloads a single remote file to disk, or streams it to a caller, with progress reporting,
 * speed limiting, cancellation and retries. Build sets the path, URL and optional known size, and
 * Start or StartStream then runs the work as a tracked task under a fresh cancellation source.
 * DownloadFile learns the total size, resumes from any existing partial file with HTTP Range
 * requests, and checks free disk space before and after the response arrives. It then copies data
 * in 1 MB chunks and raises progress on the dispatcher. Stop cancels that source and waits for the
 * tracked task, and DownloadWithRetry decides which failures are retried.
 */
using Zalrorix.Launcher.Components.Models;
using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Utilities;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Zalrorix.Launcher.Components
{
    public class ZalrorixDownloader
    {
        /// <summary>
        /// Timeout in milliseconds, applied to each client that DownloadFile and DownloadStream
        /// create for the content request.
        /// </summary>
        public int TimeOut { get; set; } = 5000;

        public string FilePath { get; private set; }

        public string Url { get; private set; }

        /// <summary>
        /// Receives a byte position and the progress arguments. DownloadFile passes its rate-window
        /// position, and ReportProgress always passes 0.
        /// </summary>
        private Action<long, DownloadEventArgs> ProgressChanged;

        /// <summary>
        /// Read from the launcher preferences on every access, so a change takes effect during a
        /// running download. DownloadFile and ProgressReadStream multiply it by 1024*1024 to get
        /// bytes per second, and a value of 0 or missing settings means no limit.
        /// </summary>
        public int SpeedLimit
        {
            get
            {
                return AppRuntime.Preference?.LauncherSettings?.SpeedLimit ?? 0;
            }
        }

        public long TotalSize { get; private set; }

        public long CurrentSize { get; private set; }

        /// <summary>
        /// True once cancellation has been requested on the source created by the latest Start or
        /// StartStream. It is false before either has been called.
        /// </summary>
        public bool IsPaused => Source?.IsCancellationRequested ?? false;

        private CancellationTokenSource Source { get; set; }

        private CancellationToken Token { get; set; }
        /// <summary>
        /// The remote size, kept across the retries of one Build so the size probe runs only once.
        /// </summary>
        private long CachedFileSize { get; set; }
        private bool HasCachedFileSize { get; set; }

        public int MaxRetryCount { get; set; } = 3;

        /// <summary>
        /// Called with the URL for every request. The downloader disposes each client it gets, so
        /// the factory must hand out a new instance each time.
        /// </summary>
        public Func<string, HttpClient> HttpClientFactory { get; set; } = _ => new HttpClient();

        public Func<string, long> FreeSpaceProvider { get; set; } = PathUtilities.GetFreeDiskSpace;

        private ILogger Logger { get; } = AppRuntime.CreateLogger<ZalrorixDownloader>();

        /// <summary>
        /// Guards Source, Token and ActiveTask, so that Stop sees a matching pair of task and
        /// cancellation source.
        /// </summary>
        private object DownloadStateLock { get; } = new object();

        private Task ActiveTask { get; set; } = Task.CompletedTask;

        /// <summary>
        /// A positive expectedTotalSize is trusted as the remote size, and the Content-Length probe
        /// is skipped. Zero or a negative value is clamped to 0, which makes DownloadFile probe.
        /// </summary>
        public void Build(string path, string url, Action<long, DownloadEventArgs> onProgressChanged, long expectedTotalSize = 0)
        {
            FilePath = path;
            Url = url;
            TotalSize = Math.Max(0, expectedTotalSize);
            CurrentSize = 0;
            CachedFileSize = TotalSize;
            HasCachedFileSize = TotalSize > 0;
            ProgressChanged = onProgressChanged;
        }

        public async Task DownloadFile()
        {
            long startByte = 0, fileSize = 0, downloadedBytes = 0;
            DateTime startTime = DateTime.Now;

            if (!HasCachedFileSize)
            {
                // The probe throws when the server gives no positive Content-Length, so fileSize
                // is always above zero after this point.
                CachedFileSize = await GetFileSizeAsync(Url);
                HasCachedFileSize = true;
            }

            fileSize = CachedFileSize;
            TotalSize = fileSize;

            string directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // An existing file no longer than the remote size is treated as a partial download to
            // resume. If its length already equals fileSize, the loop below never runs and the
            // file counts as complete. A longer file is deleted and the download starts from zero.
            if (File.Exists(FilePath))
            {
                FileInfo fileInfo = new(FilePath);
                if (fileInfo.Length > fileSize)
                {
                    Logger.LogWarning($"Local file is larger than remote file. Restart download: {fileInfo.Length}/{fileSize}");
                    fileInfo.Delete();
                }
                else
                {
                    startByte = fileInfo.Length;
                    downloadedBytes = fileInfo.Length;
                }
            }

            if (!string.IsNullOrWhiteSpace(directory))
            {
                // The space check runs before the file is opened, using the resume offset, so a
                // download that cannot fit fails without touching the file.
                long requiredSpace = DownloadSpacePolicy.GetRequiredSpace(fileSize, startByte);
                long availableSpace = FreeSpaceProvider(directory);

                if (requiredSpace > availableSpace)
                {
                    throw new InsufficientDiskSpaceException(requiredSpace, availableSpace, FilePath);
                }
            }

            // OpenOrCreate keeps the existing bytes for resuming, and FileShare.Read lets other
            // code read the partial file while it is written.
            await using FileStream fileStream = new(FilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            fileStream.Seek(startByte, SeekOrigin.Begin);

            // In practice the body runs once per call. If the response stream ends early, the
            // check at the bottom throws, and the retry, which resumes from the file's new length,
            // happens in DownloadWithRetry.
            while (downloadedBytes < fileSize)
            {

                using HttpClient client = HttpClientFactory(Url);
                client.Timeout = TimeSpan.FromMilliseconds(TimeOut);

                if (startByte > 0)
                {
                    // The header goes on the client's defaults because each pass creates a new
                    // client. The open-ended range asks for everything from startByte to the end.
                    client.DefaultRequestHeaders.Range = new RangeHeaderValue(startByte, null);
                }

                using HttpResponseMessage response = await client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, Token);
                response.EnsureSuccessStatusCode();

                // A 200 reply to a range request carries the whole file, so the partial bytes on
                // disk are truncated and writing restarts at offset 0. Any other success code
                // besides 206 cannot be placed correctly and is rejected.
                if (startByte > 0 && response.StatusCode == HttpStatusCode.OK)
                {
                    Logger.LogWarning("Remote server ignored range request. Restart download from beginning.");
                    startByte = 0;
                    downloadedBytes = 0;
                    fileStream.SetLength(0);
                    fileStream.Seek(0, SeekOrigin.Begin);
                }
                else if (startByte > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    throw new IOException($"Remote server returned {response.StatusCode} for range request.");
                }

                if (!string.IsNullOrWhiteSpace(directory))
                {
                    // The check is repeated after the response because the offset may have dropped
                    // to 0 when the server ignored the range.
                    long requiredSpace = DownloadSpacePolicy.GetRequiredSpace(fileSize, downloadedBytes);
                    long availableSpace = FreeSpaceProvider(directory);

                    if (requiredSpace > availableSpace)
                    {
                        throw new InsufficientDiskSpaceException(requiredSpace, availableSpace, FilePath);
                    }
                }

                using Stream stream = await response.Content.ReadAsStreamAsync(Token);

                byte[] buffer = new byte[1024 * 1024];
                float speed = 0;
                long latestBytePos = startByte;

                while (true)
                {
                    double elapsedSeconds = (DateTime.Now - startTime).TotalSeconds;
                    // Speed is bytes written since latestBytePos, divided by the time since
                    // startTime. Example: 10,485,760 bytes in 2 s gives 5,242,880 B/s. Every 5 s
                    // the window restarts at the current position. startTime is taken before the
                    // size probe, so the first window includes the probe time.
                    speed = (downloadedBytes - latestBytePos) / (float)elapsedSeconds;
                    if (elapsedSeconds > 5)
                    {
                        startTime = DateTime.Now;
                        latestBytePos = startByte;
                    }

                    // Example: a SpeedLimit of 4 means 4,194,304 B/s. While the measured speed is
                    // at or above that, the loop waits 1 ms and measures again instead of reading.
                    if (SpeedLimit > 0 && speed >= SpeedLimit * 1024L * 1024)
                    {
                        await Task.Delay(1, Token);
                        continue;
                    }

                    int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, Token);
                    if (bytesRead <= 0)
                    {
                        break;
                    }

                    long remainingBytes = fileSize - downloadedBytes;
                    // Receiving more data than the known size is an error, so the file is never
                    // written past fileSize.
                    if (bytesRead > remainingBytes)
                    {
                        throw new IOException($"Download exceeded expected size. Received more than {fileSize} bytes.");
                    }

                    await fileStream.WriteAsync(buffer, 0, bytesRead, Token);
                    downloadedBytes += bytesRead;
                    startByte += bytesRead;
                    CurrentSize = downloadedBytes;

                    // Progress is sent through the dispatcher, and the closure captures the loop
                    // variables. Each args object is built from whatever values they hold when the
                    // dispatcher runs it.
                    AppRuntime.DispatcherInvoke(() =>
                    {
                        DownloadEventArgs args = new DownloadEventArgs(fileSize, downloadedBytes, speed);
                        ProgressChanged?.Invoke(latestBytePos, args);
                    });
                }

                if (downloadedBytes < fileSize)
                {
                    throw new IOException($"Download interrupted. Received {downloadedBytes}/{fileSize} bytes.");
                }
            }
        }

        /// <summary>
        /// No resume and no retry here. The size is probed first so the wrapper stream can report a
        /// Length, and a second plain GET supplies the content.
        /// </summary>
        public async Task DownloadStream(Func<Stream, Task> onStreamReceived)
        {
            long fileSize = await GetFileSizeAsync(Url);
            TotalSize = fileSize;
            CurrentSize = 0;

            using HttpClient client = HttpClientFactory(Url);
            client.Timeout = TimeSpan.FromMilliseconds(TimeOut);

            using HttpResponseMessage response = await client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, Token);
            response.EnsureSuccessStatusCode();

            await using Stream stream = await response.Content.ReadAsStreamAsync(Token);
            using ProgressReadStream progressStream = new ProgressReadStream(
                stream,
                fileSize,
                SpeedLimit,
                Token,
                ReportProgress);

            // The wrapper stream and the response are disposed as soon as the callback's task
            // finishes, so the callback must finish reading before it completes.
            await onStreamReceived(progressStream);
        }

        private async Task<long> GetFileSizeAsync(string url)
        {
            long fileSize = 0;

            using HttpClient client = HttpClientFactory(url);

            try
            {
                using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, Token);
                response.EnsureSuccessStatusCode();

                fileSize = response.Content.Headers.ContentLength ?? 0;
                if (fileSize <= 0)
                {
                    throw new IOException("Remote response did not provide a valid Content-Length.");
                }

                Logger.LogInfo($"Package size: {fileSize}");
            }
            catch (HttpRequestException ex)
            {
                Logger.LogError("Get file size error: " + ex.Message);
                throw;
            }

            return fileSize;
        }

        /// <summary>
        /// Callback for ProgressReadStream. It updates CurrentSize at once on the reading thread
        /// and sends the event through the dispatcher.
        /// </summary>
        private void ReportProgress(long receivedLength, long totalLength, float bytesPerSecond)
        {
            CurrentSize = receivedLength;
            AppRuntime.DispatcherInvoke(() =>
            {
                DownloadEventArgs args = new DownloadEventArgs(totalLength, receivedLength, bytesPerSecond);
                ProgressChanged?.Invoke(0, args);
            });
        }

        public async Task Stop()
        {
            Task activeTask;
            CancellationTokenSource source;
            // Task and source are read together under the lock so they belong to the same run,
            // even if Start is called again meanwhile.
            lock (DownloadStateLock)
            {
                activeTask = ActiveTask;
                source = Source;
            }

            try
            {
                if (source != null)
                {
                    await source.CancelAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Download operation cancelled: " + ex.Message);
            }

            try
            {
                // Waiting for the task means Stop returns only after the download has unwound and
                // closed its file stream. Failures other than cancellation are logged and not
                // rethrown.
                await activeTask;
            }
            catch (OperationCanceledException)
            {
                // Manual cancellation is reported by the owner of this download.
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Download operation stopped with an error: " + ex.Message);
            }
        }

        public async Task Start(Action<Exception> onError = null)
        {
            Task activeTask;

            // Token is assigned before DownloadWithRetry is called because that method runs
            // synchronously up to its first await and already reads Token. Creating the task
            // inside the lock keeps Stop from seeing a new source paired with the old task.
            lock (DownloadStateLock)
            {
                Source = new CancellationTokenSource();
                Token = Source.Token;
                activeTask = DownloadWithRetry(onError);
                ActiveTask = activeTask;
            }

            try
            {
                await activeTask;
            }
            finally
            {
                lock (DownloadStateLock)
                {
                    // Only the task this call started is cleared, so a newer Start's task stays
                    // visible to Stop.
                    if (ActiveTask == activeTask)
                    {
                        ActiveTask = Task.CompletedTask;
                    }
                }
            }
        }

        /// <summary>
        /// The catch filters are tried in order. Cancellation through Token stops without retry,
        /// disk-space errors stop without retry, and any other error is retried until MaxRetryCount
        /// is reached and then reported. Example: with MaxRetryCount 3, a URL that always fails is
        /// tried 4 times before onError gets the last exception. Nothing is rethrown, so Start
        /// completes normally after any failure.
        /// </summary>
        private async Task DownloadWithRetry(Action<Exception> onError)
        {
            int retryCount = 0;

            while (true)
            {
                try
                {
                    await DownloadFile();
                    break;
                }
                catch (OperationCanceledException ex) when (IsManualCancellation(ex))
                {
                    Logger.LogWarning("Download operation cancelled: " + ex.Message);
                    InvokeErrorCallback(onError, ex);
                    break;
                }
                catch (Exception ex) when (InsufficientDiskSpaceException.IsDiskSpaceError(ex))
                {
                    Logger.LogError("Download stopped because disk space is insufficient: " + ex.Message);
                    InvokeErrorCallback(onError, ex);
                    break;
                }
                catch (Exception ex) when (retryCount < MaxRetryCount)
                {
                    retryCount++;
                    Logger.LogWarning($"Download interrupted, retry {retryCount}/{MaxRetryCount}: {ex.Message}");
                }
                catch (Exception ex)
                {
                    Logger.LogError("Download failed: " + ex.Message);
                    InvokeErrorCallback(onError, ex);
                    break;
                }
            }
        }

        /// <summary>
        /// Exceptions thrown by the caller's handler are logged and swallowed, so they cannot
        /// escape the retry loop or the StartStream handler.
        /// </summary>
        private void InvokeErrorCallback(Action<Exception> onError, Exception exception)
        {
            try
            {
                onError?.Invoke(exception);
            }
            catch (Exception ex)
            {
                Logger.LogError("Download error callback failed: " + ex.Message);
            }
        }

        private bool IsManualCancellation(Exception ex)
        {
            // Checks the token from the latest Start, so only cancellation requested by Stop
            // counts as manual.
            return ex is OperationCanceledException && Token.IsCancellationRequested;
        }

        /// <summary>
        /// Same task tracking as Start, but with no retry. Every exception from DownloadStream,
        /// cancellation included, goes to onError, and the method itself completes normally.
        /// </summary>
        public async Task StartStream(Func<Stream, Task> onStreamReceived, Action<Exception> onError = null)
        {
            Task activeTask;

            lock (DownloadStateLock)
            {
                Source = new CancellationTokenSource();
                Token = Source.Token;
                activeTask = DownloadStream(onStreamReceived);
                ActiveTask = activeTask;
            }

            try
            {
                await activeTask;
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogWarning("Download operation cancelled: " + ex.Message);
                InvokeErrorCallback(onError, ex);
            }
            catch (Exception ex)
            {
                Logger.LogError("Download failed: " + ex.Message);
                InvokeErrorCallback(onError, ex);
            }
            finally
            {
                lock (DownloadStateLock)
                {
                    if (ActiveTask == activeTask)
                    {
                        ActiveTask = Task.CompletedTask;
                    }
                }
            }
        }

        /// <summary>
        /// A read-only pass-through stream that delays each read to hold the average rate under the
        /// speed limit. After every successful read it reports cumulative bytes, the expected total
        /// and the average speed since it was created.
        /// </summary>
        private sealed class ProgressReadStream : Stream
        {
            private readonly Stream _inner;
            private readonly long _totalLength;
            /// <summary>
            /// Captured once when the stream is built, so preference changes made during the
            /// transfer do not apply to it.
            /// </summary>
            private readonly int _speedLimit;
            private readonly CancellationToken _token;
            private readonly Action<long, long, float> _onProgress;
            private long _receivedLength;
            private readonly DateTime _startedAt = DateTime.UtcNow;

            public ProgressReadStream(
                Stream inner,
                long totalLength,
                int speedLimit,
                CancellationToken token,
                Action<long, long, float> onProgress)
            {
                _inner = inner;
                _totalLength = totalLength;
                _speedLimit = speedLimit;
                _token = token;
                _onProgress = onProgress;
            }

            public override bool CanRead => _inner.CanRead;

            public override bool CanSeek => false;

            public override bool CanWrite => false;

            /// <summary>
            /// Reports the probed Content-Length rather than asking the inner stream. Position
            /// counts the bytes handed out so far.
            /// </summary>
            public override long Length => _totalLength;

            public override long Position
            {
                get => _receivedLength;
                set => throw new NotSupportedException();
            }

            public override void Flush() => _inner.Flush();

            /// <summary>
            /// The synchronous path can only observe the token given to the constructor.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                _token.ThrowIfCancellationRequested();
                Throttle();
                int bytesRead = _inner.Read(buffer, offset, count);
                Report(bytesRead);
                return bytesRead;
            }

            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                CancellationToken token = GetCancellationToken(cancellationToken);
                token.ThrowIfCancellationRequested();
                await ThrottleAsync(token);
                int bytesRead = await _inner.ReadAsync(buffer, offset, count, token);
                Report(bytesRead);
                return bytesRead;
            }

            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            {
                CancellationToken token = GetCancellationToken(cancellationToken);
                token.ThrowIfCancellationRequested();
                await ThrottleAsync(token);
                int bytesRead = await _inner.ReadAsync(buffer, token);
                Report(bytesRead);
                return bytesRead;
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            /// <summary>
            /// The caller's token is used when it can be cancelled, and the downloader's token
            /// otherwise, so reads that pass no token still stop on Stop.
            /// </summary>
            private CancellationToken GetCancellationToken(CancellationToken cancellationToken)
            {
                return cancellationToken.CanBeCanceled ? cancellationToken : _token;
            }

            private void Report(int bytesRead)
            {
                // A read of 0 bytes marks end of stream and is not reported.
                if (bytesRead <= 0)
                {
                    return;
                }

                _receivedLength += bytesRead;
                _onProgress?.Invoke(_receivedLength, _totalLength, GetSpeed());
            }

            private float GetSpeed()
            {
                // The 1 ms floor avoids dividing by zero on a read that completes right after
                // construction.
                double elapsedSeconds = Math.Max((DateTime.UtcNow - _startedAt).TotalSeconds, 0.001);
                return (float)(_receivedLength / elapsedSeconds);
            }

            private void Throttle()
            {
                while (true)
                {
                    _token.ThrowIfCancellationRequested();
                    TimeSpan delay = GetThrottleDelay();
                    if (delay <= TimeSpan.Zero)
                    {
                        return;
                    }

                    // Sleeps in slices of at most 50 ms and recomputes the delay each time, so
                    // cancellation is noticed within about 50 ms.
                    Thread.Sleep(delay > TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50) : delay);
                }
            }

            /// <summary>
            /// A single delay for the whole wait. Task.Delay ends it early with a cancellation
            /// exception if the token fires.
            /// </summary>
            private Task ThrottleAsync(CancellationToken cancellationToken)
            {
                TimeSpan delay = GetThrottleDelay();
                return delay > TimeSpan.Zero ? Task.Delay(delay, cancellationToken) : Task.CompletedTask;
            }

            /// <summary>
            /// Compares the time the received bytes should have taken at the limit with the real
            /// elapsed time. Example: a limit of 2 is 2,097,152 B/s, so 4,194,304 bytes should take
            /// 2 s. If only 1.5 s have passed, the next read waits 0.5 s. No delay applies before
            /// the first byte arrives.
            /// </summary>
            private TimeSpan GetThrottleDelay()
            {
                if (_speedLimit <= 0 || _receivedLength <= 0)
                {
                    return TimeSpan.Zero;
                }

                long bytesPerSecond = _speedLimit * 1024L * 1024L;
                TimeSpan expectedElapsed = TimeSpan.FromSeconds(_receivedLength / (double)bytesPerSecond);
                TimeSpan actualElapsed = DateTime.UtcNow - _startedAt;
                return expectedElapsed > actualElapsed ? expectedElapsed - actualElapsed : TimeSpan.Zero;
            }
        }
    }
}
