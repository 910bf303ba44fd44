/*
 * Extracts a zip archive into a directory on a thread-pool thread and reports progress as the
 * share of entries done. Before anything is written, every entry is checked: it must resolve
 * inside the destination, must not land on the archive's own path, and must stay outside the
 * optional protected directory. A single bad entry rejects the whole archive. Extraction then
 * creates directories and overwrites files entry by entry, checking the token between entries and
 * between buffer reads. Progress goes to the callback at most every 100 ms, and completion is
 * always reported.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace Zalrorix.LauncherUpdater.Services
{
    /// <summary>流式解压 zip，并按固定时间间隔报告进度。</summary>
    public sealed class ZipExtractor
    {
        private const int BUFFER_SIZE = 80 * 1024;

        private const int PROGRESS_INTERVAL_MILLISECONDS = 100;

        /// <summary>将指定 zip 文件解压到目标目录。</summary>
        /// <param name="zipPath">zip 文件路径。</param>
        /// <param name="destinationDirectory">目标目录。</param>
        /// <param name="onProgress">解压进度回调，取值 0-100。</param>
        /// <param name="cancellationToken">用于取消解压的令牌。</param>
        /// <param name="protectedDirectory">不允许被 zip 条目写入的目录；为空表示不限制。</param>
        /// <returns>表示异步解压操作的任务。</returns>
        public Task ExtractAsync(
            string zipPath,
            string destinationDirectory,
            Action<double> onProgress,
            CancellationToken cancellationToken = default,
            string protectedDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(zipPath))
            {
                throw new ArgumentException("ZIP 文件路径不能为空。", nameof(zipPath));
            }

            if (string.IsNullOrWhiteSpace(destinationDirectory))
            {
                throw new ArgumentException("解压目标目录不能为空。", nameof(destinationDirectory));
            }

            if (onProgress == null)
            {
                throw new ArgumentNullException(nameof(onProgress));
            }

            // Arguments are checked synchronously, so bad input throws to the caller instead of
            // faulting the task. A token that is already cancelled keeps Task.Run from starting
            // the work.
            return Task.Run(() => Extract(zipPath, destinationDirectory, onProgress, cancellationToken, protectedDirectory), cancellationToken);
        }

        private static void Extract(
            string zipPath,
            string destinationDirectory,
            Action<double> onProgress,
            CancellationToken cancellationToken,
            string protectedDirectory)
        {
            // Normalised to a full path ending in exactly one separator, so the prefix checks
            // cannot match a sibling such as "C:\Game2" against "C:\Game".
            string destinationRoot = GetDestinationRoot(destinationDirectory);
            string protectedRoot = string.IsNullOrWhiteSpace(protectedDirectory)
                ? null
                : GetDestinationRoot(protectedDirectory);

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                // The whole validation pass runs first, so an entry rejected late in the archive
                // leaves the destination untouched instead of half-written.
                ValidateArchiveEntries(
                    archive,
                    destinationRoot,
                    protectedRoot,
                    Path.GetFullPath(zipPath),
                    cancellationToken);

                Directory.CreateDirectory(destinationRoot);

                // Directory and file entries count alike, so progress advances per entry and not
                // per byte; one large file weighs the same as an empty folder.
                int totalEntries = archive.Entries.Count;

                // An empty archive reports 100 at once, and only the destination directory is
                // created.
                if (totalEntries == 0)
                {
                    onProgress(100);
                    return;
                }

                int processedEntries = 0;
                long lastReportMilliseconds = 0;
                Stopwatch stopwatch = Stopwatch.StartNew();

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The path is resolved again here rather than carried over from the validation
                    // pass.
                    string targetPath = GetSafeTargetPath(destinationRoot, entry.FullName);

                    // 名称为空的条目表示目录。
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(targetPath);
                    }
                    else
                    {
                        ExtractFile(entry, targetPath, cancellationToken);
                    }

                    processedEntries++;

                    long currentMilliseconds = stopwatch.ElapsedMilliseconds;

                    // The final-entry condition guarantees a report of 100 even when the last
                    // entries finish within 100 ms of the previous report. For example, 250
                    // entries extracted in 50 ms produce a single report, at 100.
                    if (processedEntries == totalEntries ||
                        currentMilliseconds - lastReportMilliseconds >= PROGRESS_INTERVAL_MILLISECONDS)
                    {
                        onProgress(Math.Min(100, (double)processedEntries / totalEntries * 100));
                        lastReportMilliseconds = currentMilliseconds;
                    }
                }
            }
        }

        private static void ValidateArchiveEntries(
            ZipArchive archive,
            string destinationRoot,
            string protectedRoot,
            string zipPath,
            CancellationToken cancellationToken)
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string targetPath = GetSafeTargetPath(destinationRoot, entry.FullName);

                // For example, extracting into the folder that holds the archive, with an entry
                // named like the archive, would truncate the file while it is still being read.
                if (string.Equals(targetPath, zipPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("ZIP 条目不能覆盖正在安装的更新包：" + entry.FullName);
                }

                // StartsWith catches paths under the protected root; the trimmed comparison
                // catches an entry that names the protected directory itself. If the protected
                // directory equals or contains the destination, every entry is rejected.
                if (protectedRoot != null &&
                    (targetPath.StartsWith(protectedRoot, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(
                         targetPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                         protectedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                         StringComparison.OrdinalIgnoreCase)))
                {
                    throw new IOException("ZIP 条目不能覆盖更新器运行目录：" + entry.FullName);
                }
            }
        }

        private static void ExtractFile(
            ZipArchiveEntry entry,
            string targetPath,
            CancellationToken cancellationToken)
        {
            // Parent directories are created even when the archive has no entries for them.
            string parentDirectory = Path.GetDirectoryName(targetPath);

            if (!string.IsNullOrEmpty(parentDirectory))
            {
                Directory.CreateDirectory(parentDirectory);
            }

            // FileMode.Create overwrites any existing file. If the file cannot be opened, this
            // throws and stops extraction, and entries written earlier stay in place.
            using (Stream input = entry.Open())
            using (FileStream output = new FileStream(
                       targetPath,
                       FileMode.Create,
                       FileAccess.Write,
                       FileShare.None))
            {
                byte[] buffer = new byte[BUFFER_SIZE];

                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int read = input.Read(buffer, 0, buffer.Length);

                    if (read == 0)
                    {
                        break;
                    }

                    output.Write(buffer, 0, read);
                }
            }
        }

        private static string GetDestinationRoot(string destinationDirectory)
        {
            string destinationRoot = Path
                .GetFullPath(destinationDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return destinationRoot + Path.DirectorySeparatorChar;
        }

        private static string GetSafeTargetPath(string destinationRoot, string entryName)
        {
            // Rooted names such as "C:\x" or "\x" are rejected outright.
            if (string.IsNullOrEmpty(entryName) || Path.IsPathRooted(entryName))
            {
                throw new IOException("ZIP 条目路径无效：" + entryName);
            }

            // GetFullPath collapses ".." segments, so "a/../../x" resolves above the root and
            // fails the prefix check below.
            string targetPath = Path.GetFullPath(Path.Combine(destinationRoot, entryName));

            // Compared without regard to case, matching Windows path rules.
            if (!targetPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("ZIP 条目超出目标目录：" + entryName);
            }

            return targetPath;
        }
    }
}
