/*
 * Computes MD5 digests of files as hex strings: the whole file, either on the calling thread or on
 * a thread-pool task, or only its trailing bytes on a task.
 */
using System.Security.Cryptography;

namespace Zalrorix.Launcher.Utilities;

public static class HashUtilities
{
    public static string GetMD5(this FileInfo file)
    {
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(file.FullName);
        // This gives uppercase hex with the dashes stripped, whereas the tail variant returns
        // lowercase, so compare results case-insensitively or from the same method.
        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
    }

    public static async Task<string> GetMD5Async(this FileInfo file)
    {
        return await Task.Run(file.GetMD5);
    }

    // MD5 of the file's last `tailSize` bytes (the whole file when shorter).
    public static async Task<string> GetTailMD5Async(this FileInfo file, int tailSize = 2048)
    {
        return await Task.Run(() =>
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(file.FullName);
            // Capping at tailSize keeps the cast in int range. For example, a 5,000-byte file with
            // the default 2048 hashes bytes 2,952 to 4,999, and an empty file hashes an empty
            // buffer.
            var length = (int)Math.Min(stream.Length, tailSize);
            var buffer = new byte[length];
            if (length > 0)
            {
                stream.Seek(-length, SeekOrigin.End);
                stream.ReadExactly(buffer);
            }
            return Convert.ToHexString(md5.ComputeHash(buffer)).ToLowerInvariant();
        });
    }
}
