/*
 * Gives each test its own temporary Root and rebuilds the static AppRuntime services there, the
 * same way Program does. Downloaders a previous test left behind are cleared. AppRuntime is shared
 * static state, so the assembly attribute turns off parallel tests; otherwise one test's setup
 * could swap another's services mid-run. TestServer is a loopback HTTP server that tests fill with
 * files by path. It records each request's path and Range header. Dispose stops the server and
 * deletes the whole Root.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Zalrorix.Launcher.Components;
using Zalrorix.Launcher.Models;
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
        // The "N" format gives 32 hex digits without dashes, a plain folder name unique to the
        // test.
        Root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        // ApplicationData follows XDG_CONFIG_HOME here, and only once the folder exists.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "Roaming")).FullName);
        AppRuntime.Cache = new LocalCache();
        AppRuntime.Preference = new LocalPreference();
        AppRuntime.Preference.LoadLauncherSettings();
        // Set after loading, so it overrides any saved game path and puts PreDownloadRootDir under
        // Root.
        AppRuntime.Preference.LauncherSettings.GamePath = Path.Combine(Root, "Game");
        AppRuntime.TaskMachine = new LauncherTaskMachine();
        // Cleared because AppRuntime is static and a previous test may have left a downloader set.
        AppRuntime.GameDownloader = null;
        AppRuntime.PreDownloadResourceDownloader = null;
    }

    protected string Root { get; }

    protected TestServer Server { get; } = new();

    /// <summary>
    /// Serves the content and describes it as a resource zip; the hash is the MD5 of its tail, as
    /// the pre-downloader checks it.
    /// </summary>
    protected ZalrorixResourceZipInfo Serve(string path, byte[] content)
    {
        Server.Files[path] = content;
        // The hash covers the last min(2048, length) bytes. For the 5000-byte Assets that is bytes
        // 2952..4999; content shorter than 2048 bytes is hashed whole.
        return new ZalrorixResourceZipInfo
        {
            Url = Server.Prefix + path.TrimStart('/'),
            Size = content.Length,
            Hash = Convert.ToHexString(MD5.HashData(content[^Math.Min(2048, content.Length)..])).ToLowerInvariant()
        };
    }

    protected static byte[] CreateZip(params string[] entries)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive closes. The archive writes its
        // central directory on dispose, so ToArray must come after this block.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var entry in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
                // Each entry holds "content of " plus its name, which the extraction tests read
                // back.
                writer.Write("content of " + entry);
            }
        }

        return stream.ToArray();
    }

    public void Dispose()
    {
        Server.Dispose();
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
        // Binding port 0 makes the OS pick a free port; the probe is released so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Prefix = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Prefix);
        listener.Start();
        // The serving loop runs in the background for the server's lifetime.
        _ = Task.Run(ServeAsync);
    }

    public string Prefix { get; }

    public Dictionary<string, byte[]> Files { get; } = [];

    public bool IgnoreRange { get; set; }

    public List<(string Path, string? Range)> Requests { get; } = [];

    /// <summary>
    /// When set, the handler replaces file serving and its replies are not logged in Requests.
    /// </summary>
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
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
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
                // Aborting in finally frees the connection even when Respond threw before closing
                // the response.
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
        // Locked because the background loop adds entries while test code reads the same list.
        lock (Requests)
        {
            Requests.Add((context.Request.Url!.AbsolutePath, range));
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
            // For "bytes=1000-" the text after "bytes=" is "1000-", which trims to 1000. Only
            // open-ended ranges parse. For the game package the reply is 206 with "bytes
            // 1000-299999/300000".
            start = int.Parse(range["bytes=".Length..].TrimEnd('-'));
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{body.Length - 1}/{body.Length}");
        }

        // The body is sent from the start offset, so a resumed download gets only the missing
        // tail.
        response.ContentLength64 = body.Length - start;
        response.OutputStream.Write(body, start, body.Length - start);
        response.Close();
    }
}
