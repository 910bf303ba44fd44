using Zalrorix.Launcher.Components;

namespace Zalrorix.Launcher.Tasks;

/// <summary>
/// Hands a staged pre-downloader to the PreDownloadResourceStart state; Started completes once the
/// state has taken it.
/// </summary>
public class PreDownloadResourceStartContext(ZalrorixResourcePreDownloader downloader)
{
    private readonly TaskCompletionSource startedSource = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ZalrorixResourcePreDownloader Downloader { get; } = downloader;

    public Task Started => startedSource.Task;

    internal void MarkStarted()
    {
        startedSource.TrySetResult();
    }
}
