using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zalrorix.LauncherUpdater.Models;
using Zalrorix.LauncherUpdater.Services;

namespace Zalrorix.LauncherUpdater.Tests
{
    /// <summary>
    /// Each test gets its own temp root, which is deleted with all its contents on dispose.
    /// </summary>
    public sealed class UpdateJobTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));

        public UpdateJobTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task DownloadsExtractsAndFindsTheLauncher()
        {
            // The launcher sits at the zip root beside a nested file, so extraction has to create
            // subdirectories.
            byte[] zip = CreateZip("Zalrorix.Launcher.renriza_gf.Prod.exe", "Data/readme.txt");
            string installDir = Path.Combine(root, "install");
            string updaterDir = Path.Combine(root, "updater");
            // The zip is downloaded into the protected directory, and extraction must still
            // succeed because that directory lies outside installDir.
            string zipPath = Path.Combine(updaterDir, "update.zip");

            // Serves exactly one request with a declared length, so the last progress report must
            // be exactly 100.
            using (HttpListener listener = StartListener(out string prefix, 1, (context, attempt) =>
                   {
                       context.Response.ContentLength64 = zip.Length;
                       context.Response.OutputStream.Write(zip, 0, zip.Length);
                       context.Response.Close();
                   }))
            {
                double lastProgress = -1;
                await new FileDownloader().DownloadAsync(prefix + "update.zip", zipPath, p => lastProgress = p.Percentage);
                Assert.Equal(100, lastProgress);
            }

            await new ZipExtractor().ExtractAsync(zipPath, installDir, p => { }, protectedDirectory: updaterDir);

            Assert.Equal("data", File.ReadAllText(Path.Combine(installDir, "Data", "readme.txt")));
            Assert.Equal(
                Path.Combine(Path.GetFullPath(installDir), "Zalrorix.Launcher.renriza_gf.Prod.exe"),
                LauncherLocator.FindLauncher(installDir));
        }

        /// <summary>
        /// In the second case a blank log directory still lets the process ID in fourth place be
        /// read. A process ID of 0 or non-numeric text rejects the whole argument list.
        /// </summary>
        [Theory]
        [InlineData(new[] { "http://host/a.zip", "C:\\Game" }, true, null, null)]
        [InlineData(new[] { "http://host/a.zip", "C:\\Game", " ", "42" }, true, null, 42)]
        [InlineData(new[] { "http://host/a.zip", "C:\\Game", "C:\\Logs" }, true, "C:\\Logs", null)]
        [InlineData(new[] { "http://host/a.zip" }, false, null, null)]
        [InlineData(new[] { " ", "C:\\Game" }, false, null, null)]
        [InlineData(new[] { "http://host/a.zip", "C:\\Game", "C:\\Logs", "0" }, false, null, null)]
        [InlineData(new[] { "http://host/a.zip", "C:\\Game", "C:\\Logs", "abc" }, false, null, null)]
        public void ParseReadsPositionalArguments(string[] args, bool valid, string logDirectory, int? processId)
        {
            UpdaterArgs parsed = UpdaterArgs.Parse(args);

            if (!valid)
            {
                Assert.Null(parsed);
                return;
            }

            Assert.Equal(args[0], parsed.ZipUrl);
            Assert.Equal(args[1], parsed.InstallDir);
            Assert.Equal(logDirectory, parsed.LogDirectory);
            Assert.Equal(processId, parsed.LauncherProcessId);
        }

        /// <summary>
        /// Both bad entries must be refused before first.txt is written. The install directory may
        /// not even exist afterwards. In the second case the protected directory lies inside the
        /// install directory.
        /// </summary>
        [Theory]
        [InlineData("../escape.txt", "")]
        [InlineData("updater/evil.dll", "updater")]
        public async Task ExtractRefusesUnsafeEntriesBeforeWriting(string badEntry, string protectedSub)
        {
            string installDir = Path.Combine(root, "install");
            string zipPath = Path.Combine(root, "bad.zip");
            File.WriteAllBytes(zipPath, CreateZip("first.txt", badEntry));

            await Assert.ThrowsAsync<IOException>(() => new ZipExtractor().ExtractAsync(
                zipPath,
                installDir,
                p => { },
                protectedDirectory: protectedSub.Length == 0 ? null : Path.Combine(installDir, protectedSub)));

            Assert.False(Directory.Exists(installDir));
            Assert.False(File.Exists(Path.Combine(root, "escape.txt")));
        }

        [Fact]
        public async Task ShortBodyIsRetriedThenFails()
        {
            int requests = 0;
            // Every response declares 100 bytes but sends 10 and aborts, so each attempt fails
            // mid-body.
            using (HttpListener listener = StartListener(out string prefix, 3, (context, attempt) =>
                   {
                       Interlocked.Increment(ref requests);
                       context.Response.ContentLength64 = 100;
                       context.Response.OutputStream.Write(new byte[10], 0, 10);
                       context.Response.OutputStream.Flush();
                       context.Response.Abort();
                   }))
            {
                // The three requests asserted below correspond to 2 here: one first attempt plus
                // two retries, spaced 10 ms apart.
                FileDownloader downloader = new FileDownloader(new HttpClient(), 2, TimeSpan.FromMilliseconds(10));

                Exception error = await Record.ExceptionAsync(() =>
                    downloader.DownloadAsync(prefix + "short.zip", Path.Combine(root, "short.zip"), p => { }));

                // Either exception type is accepted because the failure can surface from the body
                // read or from the HTTP layer. The error text is shown if the assertion fails.
                Assert.True(error is IOException || error is HttpRequestException, error?.ToString());
                Assert.Equal(3, requests);
            }
        }

        [Fact]
        public void LocatorPrefersQualifiedLauncherAndRejectsNoneOrTwo()
        {
            string dir = Path.Combine(root, "locate");
            Directory.CreateDirectory(dir);
            // An empty directory has no launcher and throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => LauncherLocator.FindLauncher(dir));

            File.WriteAllText(Path.Combine(dir, "Zalrorix.Launcher.exe"), "");
            File.WriteAllText(Path.Combine(dir, "Zalrorix.Launcher.bilibili.Beta.exe"), "");
            File.WriteAllText(Path.Combine(dir, "Zalrorix.Launcher.unknown.Prod.exe"), "");
            // Of the three names, only the Beta-qualified one is chosen; neither the bare name nor
            // the "unknown" one is picked.
            Assert.Equal("Zalrorix.Launcher.bilibili.Beta.exe", Path.GetFileName(LauncherLocator.FindLauncher(dir)));

            File.WriteAllText(Path.Combine(dir, "Zalrorix.Launcher.renriza.DEV.exe"), "");
            // A second qualified candidate makes the choice ambiguous, which throws.
            Assert.Throws<InvalidOperationException>(() => LauncherLocator.FindLauncher(dir));
        }

        [Fact]
        public async Task WaiterTimesOutOnALiveProcess()
        {
            // The test's own process is still running, so a 100 ms wait must time out.
            await Assert.ThrowsAsync<TimeoutException>(() =>
                LauncherProcessWaiter.WaitForExitAsync(Process.GetCurrentProcess().Id, 100));
        }

        private static byte[] CreateZip(params string[] entries)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (string entry in entries)
                    {
                        // Every entry contains "data", which the extraction test reads back.
                        using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                        {
                            writer.Write("data");
                        }
                    }
                }

                return stream.ToArray();
            }
        }

        private static HttpListener StartListener(out string prefix, int requests, Action<HttpListenerContext, int> respond)
        {
            // Port 0 lets the OS pick a free port; the probe is then stopped to release it for
            // HttpListener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            prefix = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Serves exactly the given number of requests in the background. GetContext blocks
            // until each one arrives.
            Task.Run(() =>
            {
                for (int attempt = 0; attempt < requests; attempt++)
                {
                    respond(listener.GetContext(), attempt);
                }
            });
            return listener;
        }
    }
}
