/*
 * Downloads one URL to a local file, streaming the response body to disk and passing progress
 * snapshots to a callback no more often than every 500 ms, plus once at the end. DownloadAsync
 * checks its arguments, creates the target directory, then calls DownloadOnceAsync in a retry
 * loop. Each attempt issues the GET again, truncates the file and copies through CopyAsync, which
 * also compares the received length with Content-Length. Network, I/O and cancellation-type
 * failures not caused by the caller's token are retried after a fixed delay until the retry budget
 * is used up. Once cancellation is requested, failures surface as OperationCanceledException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Zalrorix.LauncherUpdater.Services
{
    /// <summary>下载进度快照。</summary>
    public struct DownloadProgress
    {
        /// <summary>创建进度快照。</summary>
        /// <param name="receivedBytes">已接收字节数。</param>
        /// <param name="totalBytes">总字节数；未知时小于零。</param>
        /// <param name="bytesPerSecond">平均下载速度。</param>
        public DownloadProgress(long receivedBytes, long totalBytes, double bytesPerSecond)
        {
            ReceivedBytes = receivedBytes;
            TotalBytes = totalBytes;
            BytesPerSecond = bytesPerSecond;
        }

        /// <summary>已接收的字节数。</summary>
        public long ReceivedBytes { get; private set; }

        /// <summary>总字节数；未知时小于零。</summary>
        public long TotalBytes { get; private set; }

        /// <summary>平均下载速度，单位为字节/秒。</summary>
        public double BytesPerSecond { get; private set; }

        /// <summary>下载进度百分比，范围为 0 到 100。</summary>
        public double Percentage
        {
            get
            {
                // An unknown length (-1 when Content-Length is absent) or an empty body reports 0
                // instead of dividing by zero.
                if (TotalBytes <= 0)
                {
                    return 0;
                }

                // Clamped in case more bytes arrive than were announced; for example, 600 of 400
                // bytes would otherwise give 150.
                return Math.Min(100, (double)ReceivedBytes / TotalBytes * 100);
            }
        }
    }

    /// <summary>文件下载服务，按固定间隔报告进度并在失败时重试。</summary>
    public sealed class FileDownloader
    {
        /// <summary>
        /// 80 KiB, used both as the FileStream's internal buffer size and as the copy buffer.
        /// </summary>
        private const int BUFFER_SIZE = 80 * 1024;

        /// <summary>
        /// Twenty retries allow at most 21 attempts per DownloadAsync call.
        /// </summary>
        private const int DEFAULT_MAX_RETRY_COUNT = 20;

        private const int PROGRESS_INTERVAL_MILLISECONDS = 500;

        private static readonly TimeSpan defaultRetryDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Every instance created through the parameterless constructor shares this client, so
        /// connections are reused across downloads.
        /// </summary>
        private static readonly HttpClient sharedHttpClient = CreateHttpClient();

        private readonly HttpClient httpClient;

        private readonly int maxRetryCount;

        private readonly TimeSpan retryDelay;

        /// <summary>创建下载服务并启用重定向。</summary>
        public FileDownloader() : this(sharedHttpClient, DEFAULT_MAX_RETRY_COUNT, defaultRetryDelay)
        {
        }

        /// <summary>使用指定的 HTTP 客户端创建下载服务。</summary>
        /// <param name="httpClient">用于执行下载的 HttpClient。</param>
        public FileDownloader(HttpClient httpClient) : this(httpClient, DEFAULT_MAX_RETRY_COUNT, defaultRetryDelay)
        {
        }

        /// <summary>使用指定配置创建下载服务。</summary>
        /// <param name="httpClient">用于执行下载的 HttpClient。</param>
        /// <param name="maxRetryCount">失败后的最大重试次数。</param>
        /// <param name="retryDelay">两次重试之间的等待时间。</param>
        public FileDownloader(HttpClient httpClient, int maxRetryCount, TimeSpan retryDelay)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }

            // Zero is allowed and means a single attempt with no retry.
            if (maxRetryCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxRetryCount), "最大重试次数不能小于零。");
            }

            if (retryDelay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(retryDelay), "重试间隔不能小于零。");
            }

            this.httpClient = httpClient;
            this.maxRetryCount = maxRetryCount;
            this.retryDelay = retryDelay;
        }

        /// <summary>下载指定文件并通过进度回调报告进度。</summary>
        /// <param name="url">文件下载地址。</param>
        /// <param name="destinationPath">目标文件路径。</param>
        /// <param name="onProgress">进度回调。</param>
        /// <param name="cancellationToken">用于取消下载的令牌。</param>
        /// <returns>表示异步下载操作的任务。</returns>
        public async Task DownloadAsync(
            string url,
            string destinationPath,
            Action<DownloadProgress> onProgress,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException("下载地址不能为空。", nameof(url));
            }

            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                throw new ArgumentException("目标文件路径不能为空。", nameof(destinationPath));
            }

            if (onProgress == null)
            {
                throw new ArgumentNullException(nameof(onProgress));
            }

            // Empty for a bare file name, which is then written relative to the current directory
            // and no directory is created.
            string directoryPath = Path.GetDirectoryName(destinationPath);

            if (!string.IsNullOrEmpty(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // Counts failed attempts. With the default of 20, the 21st failure is no longer caught
            // and propagates to the caller.
            int retryCount = 0;

            while (true)
            {
                try
                {
                    // Each attempt starts over: FileMode.Create truncates whatever a failed
                    // attempt left behind, so an interrupted transfer is never resumed.
                    await DownloadOnceAsync(url, destinationPath, onProgress, cancellationToken);
                    break;
                }
                catch (Exception exception) when (retryCount < maxRetryCount &&
                                                  IsRetryableDownloadException(exception, cancellationToken))
                {
                    // The filter runs before this block is entered, so a failure past the budget
                    // or after cancellation propagates unchanged. The delay honours the token and
                    // throws OperationCanceledException if cancellation comes while waiting.
                    retryCount++;
                    await Task.Delay(retryDelay, cancellationToken);
                }
            }
        }

        private async Task DownloadOnceAsync(
            string url,
            string destinationPath,
            Action<DownloadProgress> onProgress,
            CancellationToken cancellationToken)
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // instead of buffered in memory. Because the client timeout is infinite, a stalled
            // transfer ends through the token or a network error, not through HttpClient.
            using (HttpResponseMessage response = await httpClient.GetAsync(
                       url,
                       HttpCompletionOption.ResponseHeadersRead,
                       cancellationToken))
            {
                // A non-success status throws HttpRequestException, which the retry filter treats
                // as retryable, so a 404, for example, is retried until the budget runs out.
                response.EnsureSuccessStatusCode();

                // -1 marks an unknown length, and CopyAsync then skips its completeness check.
                long totalBytes = response.Content.Headers.ContentLength ?? -1;

                // ReadAsStreamAsync takes no token here; stopping a blocked body read relies on
                // CopyAsync disposing this stream when cancellation is requested.
                using (Stream httpStream = await response.Content.ReadAsStreamAsync())
                using (FileStream fileStream = new FileStream(
                           destinationPath,
                           FileMode.Create,
                           FileAccess.Write,
                           FileShare.None,
                           BUFFER_SIZE,
                           true))
                {
                    await CopyAsync(httpStream, fileStream, totalBytes, onProgress, cancellationToken);
                }
            }
        }

        private static async Task CopyAsync(
            Stream source,
            Stream destination,
            long totalBytes,
            Action<DownloadProgress> onProgress,
            CancellationToken cancellationToken)
        {
            // Disposing the source on cancellation breaks a read that does not react to the token;
            // the exception this causes is translated in the catch below. The registration is
            // removed when the using block ends.
            using (cancellationToken.Register(source.Dispose))
            {
                try
                {
                    byte[] buffer = new byte[BUFFER_SIZE];

                    Stopwatch stopwatch = Stopwatch.StartNew();

                    long receivedBytes = 0;
                    // This and the next field hold the byte count and time of the last report, so
                    // each speed figure is averaged over the interval since that report and not
                    // over the whole download.
                    long lastSampleBytes = 0;
                    long lastSampleMilliseconds = 0;

                    while (true)
                    {
                        int read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

                        if (read == 0)
                        {
                            break;
                        }

                        await destination.WriteAsync(buffer, 0, read, cancellationToken);

                        receivedBytes += read;

                        long currentMilliseconds = stopwatch.ElapsedMilliseconds;
                        long elapsedMilliseconds = currentMilliseconds - lastSampleMilliseconds;

                        if (elapsedMilliseconds >= PROGRESS_INTERVAL_MILLISECONDS)
                        {
                            // Example: 2,000,000 new bytes after 500 ms gives 2,000,000 × 1000 /
                            // 500 = 4,000,000 B/s. The callback runs on whichever thread resumes
                            // this loop, which is not necessarily the UI thread.
                            double bytesPerSecond = (receivedBytes - lastSampleBytes) * 1000.0 / elapsedMilliseconds;

                            onProgress(new DownloadProgress(
                                receivedBytes,
                                totalBytes,
                                bytesPerSecond));

                            lastSampleBytes = receivedBytes;
                            lastSampleMilliseconds = currentMilliseconds;
                        }
                    }

                    // A body shorter or longer than Content-Length throws IOException, which is
                    // retryable, so a truncated transfer is downloaded again from the start.
                    if (totalBytes >= 0 && receivedBytes != totalBytes)
                    {
                        throw new IOException($"下载内容不完整：预期 {totalBytes} 字节，实际接收 {receivedBytes} 字节。");
                    }

                    // When the length is unknown, the received count is used as the total so
                    // Percentage reads 100; an empty body gives 0. Speed is reported as 0 in this
                    // final snapshot.
                    long totalForProgress = totalBytes > 0 ? totalBytes : receivedBytes;

                    onProgress(new DownloadProgress(receivedBytes, totalForProgress, 0));
                }
                catch (Exception exception) when (cancellationToken.IsCancellationRequested &&
                                                  (exception is IOException ||
                                                   exception is ObjectDisposedException ||
                                                   exception is HttpRequestException))
                {
                    // Applies only once cancellation has been requested. For example, an
                    // ObjectDisposedException from the disposed stream becomes
                    // OperationCanceledException, and the retry filter then declines it because
                    // the token is cancelled.
                    throw new OperationCanceledException("下载已取消。", exception, cancellationToken);
                }
            }
        }

        private static bool IsRetryableDownloadException(Exception exception, CancellationToken cancellationToken)
        {
            // After the caller cancels, nothing is retried, including exceptions unrelated to the
            // cancellation.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // OperationCanceledException reaching this line did not come from the caller's token.
            // Any other type, such as UnauthorizedAccessException on the target file, propagates
            // the first time it occurs.
            return exception is HttpRequestException ||
                   exception is IOException ||
                   exception is ObjectDisposedException ||
                   exception is OperationCanceledException;
        }

        private static HttpClient CreateHttpClient()
        {
            HttpClient httpClient = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true
            });

            // Infinite, so long downloads are not cut off by HttpClient's default 100-second
            // timeout.
            httpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

            return httpClient;
        }
    }
}
