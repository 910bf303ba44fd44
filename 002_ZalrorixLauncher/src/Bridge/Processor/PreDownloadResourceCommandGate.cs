using System.Threading;
using System.Threading.Tasks;

namespace Zalrorix.Launcher.Bridge.Processor;

internal static class PreDownloadResourceCommandGate
{
    private static SemaphoreSlim Gate { get; } = new(1, 1);

    internal static Task WaitAsync()
    {
        return Gate.WaitAsync();
    }

    internal static void Release()
    {
        Gate.Release();
    }
}
