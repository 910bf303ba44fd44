/*
 * Keeps one launcher process in charge. A named mutex decides whether this process is first, and a
 * named pipe with the same identifier lets later processes hand it one line of text. The first
 * instance calls StartListening once, which runs a loop serving one pipe connection at a time and
 * passing each received line to the callback. Later instances call SendMessageAsync instead.
 * Dispose cancels the loop and releases the mutex handle.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;

namespace Zalrorix.Launcher.Utilities;

public sealed class LauncherSingleInstance : IDisposable
{
    private static readonly TimeSpan CONNECTION_TIMEOUT = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MESSAGE_TIMEOUT = TimeSpan.FromSeconds(2);

    private readonly string identifier;
    private readonly Mutex mutex;
    private readonly CancellationTokenSource cancellation = new();
    private Task? listenerTask;
    private bool disposed;

    public LauncherSingleInstance(string identifier)
    {
        this.identifier = identifier;
        // Ownership is never taken; being first depends only on whether this call created the
        // named mutex.
        mutex = new Mutex(false, identifier, out bool mutexCreated);
        IsFirstInstance = mutexCreated;
    }

    public bool IsFirstInstance { get; }

    public void StartListening(Action<string> onMessage)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(onMessage);
        if (!IsFirstInstance || listenerTask is not null)
        {
            throw new InvalidOperationException("Only the first instance can start one listener.");
        }

        // The task is not awaited here. Dispose uses it to delay disposing the token source until
        // the loop has ended.
        listenerTask = ListenAsync(onMessage, cancellation.Token);
    }

    public async Task SendMessageAsync(string message, CancellationToken token = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (IsFirstInstance)
        {
            throw new InvalidOperationException("The first instance cannot send a command to itself.");
        }

        using var client = new NamedPipeClientStream(
            ".",
            identifier,
            PipeDirection.Out,
            PipeOptions.Asynchronous);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 2-second budget covers connecting, writing and flushing together. If no first
        // instance is serving the pipe, the caller gets a cancellation exception.
        timeout.CancelAfter(CONNECTION_TIMEOUT);
        await client.ConnectAsync(timeout.Token).ConfigureAwait(false);
        // The trailing newline ends ReadLineAsync on the listening side; any text after an
        // embedded newline is not delivered.
        var payload = Encoding.UTF8.GetBytes(message + '\n');
        await client.WriteAsync(payload, timeout.Token).ConfigureAwait(false);
        await client.FlushAsync(timeout.Token).ConfigureAwait(false);
    }

    private async Task ListenAsync(Action<string> onMessage, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Only one server instance exists at a time, and a new one is made on each loop
                // pass. A sender that arrives between passes keeps trying within its own connect
                // timeout.
                await using var server = new NamedPipeServerStream(
                    identifier,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(MESSAGE_TIMEOUT);
                // Passing leaveOpen as true leaves disposal of the stream to the await using
                // above. The callback runs on whatever thread the awaits resume on, not on a
                // captured context.
                using var reader = new StreamReader(server, Encoding.UTF8, false, -1, true);
                var message = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
                if (message is not null)
                {
                    onMessage(message);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation from Dispose ends the loop; a message timeout or any other
                // error falls through to the next catch and the loop continues.
                break;
            }
            catch (Exception exception)
            {
                _ = exception;
                try
                {
                    // The short pause keeps a repeatedly failing pipe from spinning the loop.
                    await Task.Delay(TimeSpan.FromMilliseconds(100), token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        cancellation.Cancel();
        mutex.Dispose();
        if (listenerTask is null)
        {
            cancellation.Dispose();
            return;
        }

        // Disposing the token source only after the listener finishes keeps the listener's awaits
        // from using a disposed source.
        _ = listenerTask.ContinueWith(
            _ => cancellation.Dispose(),
            TaskScheduler.Default);
    }
}
