namespace Zalrorix.Launcher.Components.Models;

/// <summary>
/// Download progress: lengths in bytes, speed in bytes per second.
/// </summary>
public class DownloadEventArgs(long totalLength, long receivedLength, float bytesPerSecond)
{
    public long TotalLength { get; } = totalLength;

    public long ReceivedLength { get; } = receivedLength;

    public float BytesPerSecond { get; } = bytesPerSecond;
}
