using ICSharpCode.SharpZipLib.Zip;

namespace Zalrorix.Launcher.Components;

/// <summary>
/// Extracts a resource zip; progress is the extracted fraction from 0 to 1, and errors go to
/// onError instead of being thrown.
/// </summary>
public class ZalrorixUnzipper
{
    public Task Unzip(string zipPath, string destinationDirectory, Action<float> onProgress, Action<Exception> onError)
    {
        return Task.Run(() =>
        {
            try
            {
                // The root ends with a separator, so the prefix check rejects a sibling such as
                // C:\Game2 for the root C:\Game.
                var root = Path.GetFullPath(destinationDirectory);
                if (!Path.EndsInDirectorySeparator(root))
                {
                    root += Path.DirectorySeparatorChar;
                }

                using var zip = new ZipFile(zipPath);
                // Every entry is checked before anything is written.
                var entries = zip.Cast<ZipEntry>().Select(entry => (Entry: entry, Target: GetTargetPath(root, entry))).ToList();
                // Every target was computed above, so an escaping entry has already thrown before
                // any file is written. Example: files of 30 and 70 bytes report 0.3, then 1.0.
                long totalSize = entries.Where(e => e.Entry.IsFile).Sum(e => e.Entry.Size);
                long extractedSize = 0;
                foreach (var (entry, target) in entries)
                {
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }

                    // Entries that are neither files nor directories are skipped.
                    if (!entry.IsFile)
                    {
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // File.Create overwrites any existing file at the target.
                    using (var input = zip.GetInputStream(entry))
                    using (var output = File.Create(target))
                    {
                        input.CopyTo(output);
                    }

                    extractedSize += entry.Size;
                    // If every file is empty, each one reports 1.
                    onProgress(totalSize > 0 ? (float)extractedSize / totalSize : 1f);
                }

                // Reports completion even for an archive with no files, where the loop reports
                // nothing.
                onProgress(1f);
            }
            catch (Exception e)
            {
                // Errors go to onError, so the returned task completes normally even when
                // extraction fails.
                onError(e);
            }
        });
    }

    private static string GetTargetPath(string root, ZipEntry entry)
    {
        var target = Path.GetFullPath(Path.Combine(root, entry.Name));
        // Case-insensitive, to match Windows path comparison.
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Zip entry is outside the destination: " + entry.Name);
        }

        return target;
    }
}
