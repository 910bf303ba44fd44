/*
 * Checks log upload and cleanup. The running LoggerManager's snapshot is a series of
 * length-prefixed AES records. It is uploaded together with an older file from the log folder to a
 * TestServer handler that captures the raw multipart body, and an empty reply must give a null
 * result. A second test fills the log folder with entries that cannot be deleted and expects the
 * new log to record the failure.
 */
using System.Text;
using Zalrorix.Launcher.APIs;
using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Tests;

/// <summary>
/// upload_launcher_log: the newest log comes from the running LoggerManager's snapshot, older ones
/// from disk, all sent by GMApi.UploadLmlog.
/// </summary>
public class LogUploadTests : LauncherTestEnvironment
{
    [Fact]
    public async Task LogFilesAndSnapshotAreUploadedUnderOneFileField()
    {
        var loggerManager = new LoggerManager();
        loggerManager.Start();
        try
        {
            loggerManager.CreateLogger<LogUploadTests>().LogInfo("first line");
            loggerManager.LogError("second line");
            var snapshot = loggerManager.ReadCurrentSnapshot();

            Assert.Equal(Path.GetFileName(PathUtilities.LauncherLogFilePath), snapshot.fileName);
            Assert.Collection(
                ReadRecords(snapshot.content),
                record => Assert.EndsWith("info : first line | LogUploadTests\n", record),
                record => Assert.EndsWith("error: second line | LoggerManager\n", record));

            var olderLog = Path.Combine(PathUtilities.LauncherLogDirectoryPath, "older.lmlog");
            await File.WriteAllTextAsync(olderLog, "older records");
            var body = string.Empty;
            Server.Handler = request =>
            {
                // Latin1 maps every byte to one char, so the multipart body becomes a string
                // without decoding errors.
                body = new StreamReader(request.InputStream, Encoding.Latin1).ReadToEnd();
                return Encoding.UTF8.GetBytes("{\"file_names\":[\"older.lmlog\",\"current.lmlog\"]}");
            };
            GMApi.BaseUrl = Server.Prefix;

            var result = await GMApi.UploadLmlog("device-1", [olderLog], [snapshot]);

            Assert.Equal(["older.lmlog", "current.lmlog"], result.FileNames);
            // Splitting on the field header counts its occurrences: two "file" parts give three
            // pieces.
            Assert.Equal(2, body.Split("name=\"file\"").Length - 1);
            Assert.Contains("filename=\"" + snapshot.fileName + "\"", body);
            Assert.Contains("older records", body);
            // After the device_id part header the pattern lazily skips header lines up to the
            // blank line, then expects the value "device-1".
            Assert.Matches("name=\"device_id\"[^\\n]*\\r?\\n(.*\\r?\\n)*?\\r?\\ndevice-1", body);

            Server.Handler = _ => [];
            // An empty reply body makes UploadLmlog return null, here with no files and no
            // snapshot.
            Assert.Null(await GMApi.UploadLmlog("device-1", [], null));
        }
        finally
        {
            loggerManager.Stop();
        }
    }

    [Fact]
    public void OldLogsThatCannotBeDeletedAreLoggedInTheNewLog()
    {
        // Old "logs" that are folders with a file inside cannot be deleted.
        for (var i = 0; i < 11; i++)
        {
            var folder = Directory.CreateDirectory(Path.Combine(PathUtilities.LauncherLogDirectoryPath, $"old{i}.lmlog"));
            File.WriteAllText(Path.Combine(folder.FullName, "inside"), "x");
        }

        var loggerManager = new LoggerManager();
        loggerManager.Start();
        try
        {
            // Assert.Single requires that starting the logger with these leftovers writes exactly
            // one record, and that it reports the failed deletion.
            Assert.Contains("Failed to delete log file", Assert.Single(ReadRecords(loggerManager.ReadCurrentSnapshot().content)));
        }
        finally
        {
            loggerManager.Stop();
        }
    }

    private static List<string> ReadRecords(byte[] content)
    {
        var records = new List<string>();
        for (var offset = 0; offset < content.Length;)
        {
            // Each record is a 4-byte length in machine byte order followed by that many encrypted
            // bytes. A 32-byte record at offset 0 spans bytes 4..35, and the next length starts at
            // 36.
            var length = BitConverter.ToInt32(content, offset);
            records.Add(AesEncryption.Decrypt(content[(offset + 4)..(offset + 4 + length)]));
            offset += 4 + length;
        }

        return records;
    }
}
