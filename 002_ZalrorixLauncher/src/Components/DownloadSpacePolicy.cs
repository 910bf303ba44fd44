/*
 * Computes how many bytes a download still needs and whether free space covers them; negative
 * inputs clamp to zero, and a non-positive total needs nothing.
 */
namespace Zalrorix.Launcher.Components;

public static class DownloadSpacePolicy
{
    public static long GetRequiredSpace(long totalSize, long downloadedSize)
    {
        if (totalSize <= 0)
        {
            return 0;
        }

        // Example: total 1000, downloaded 1200 gives max(0, -200) = 0, so an overshoot never
        // yields negative space.
        return Math.Max(0, totalSize - Math.Max(0, downloadedSize));
    }

    public static bool HasEnoughSpace(long totalSize, long downloadedSize, long freeSpace)
    {
        return Math.Max(0, freeSpace) >= GetRequiredSpace(totalSize, downloadedSize);
    }
}
