/*
 * Formats a byte count in steps of 1024 up to TB; a negative size prints as "0 B".
 */
namespace Zalrorix.Launcher.Utilities;

public static class SizeUtilities
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>
    /// 1536 gives "1.5 KB".
    /// </summary>
    public static string ConvertSizeToString(long size)
    {
        double value = Math.Max(0, size);
        var unit = 0;
        // The loop stops at TB, so larger sizes keep growing in TB.
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return $"{value:0.##} {Units[unit]}";
    }
}
