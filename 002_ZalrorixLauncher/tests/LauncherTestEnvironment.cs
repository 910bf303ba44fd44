using System.Net;
using System.Net.Sockets;
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Tasks.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Zalrorix.Launcher.Tests;

/// <summary>
/// Points the launcher's data folders at a temporary folder and starts its cache, settings and task
/// machine there, as Program does.
/// </summary>
public abstract class LauncherTestEnvironment : IDisposable
{
    protected LauncherTestEnvironment()
    {
        Root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config", "Roaming"));
        AppRuntime.Cache = new LocalCache();
        AppRuntime.Preference = new LocalPreference();
        AppRuntime.Preference.LoadLauncherSettings();
        AppRuntime.Preference.LauncherSettings.GamePath = Path.Combine(Root, "Game");
        AppRuntime.TaskMachine = new LauncherTaskMachine();
        AppRuntime.PreDownloadResourceDownloader = null;
    }

    protected string Root { get; }

    public void Dispose()
    {
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// An HttpListener on 127.0.0.1 serving files by path, with open-ended Range requests unless
/// IgnoreRange is set.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener listener = new();

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Prefix = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Prefix);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Prefix { get; }

    public Dictionary<string, byte[]> Files { get; } = [];

    public bool IgnoreRange { get; set; }

    public List<string?> Ranges { get; } = [];

    public Func<HttpListenerRequest, byte[]>? Handler { get; set; }

    public void Dispose()
    {
        listener.Close();
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                Respond(context);
            }
            catch (Exception)
            {
                // The client may close a connection early, as a size request does.
            }
            finally
            {
                context.Response.Abort();
            }
        }
    }

    private void Respond(HttpListenerContext context)
    {
        var response = context.Response;
        if (Handler is not null)
        {
            var reply = Handler(context.Request);
            response.ContentLength64 = reply.Length;
            response.OutputStream.Write(reply);
            response.Close();
            return;
        }

        var range = context.Request.Headers["Range"];
        lock (Ranges)
        {
            Ranges.Add(range);
        }

        if (!Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }

        var start = 0;
        if (range is not null && !IgnoreRange)
        {
            start = int.Parse(range["bytes=".Length..].TrimEnd('-'));
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{body.Length - 1}/{body.Length}");
        }

        response.ContentLength64 = body.Length - start;
        response.OutputStream.Write(body, start, body.Length - start);
        response.Close();
    }
}
