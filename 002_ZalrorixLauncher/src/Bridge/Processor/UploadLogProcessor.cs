/*
 * Uploads recent launcher logs: two older log files from disk plus an in-memory snapshot of the
 * running logger, tagged with the device id. The server result is sent back over the bridge, or a
 * failure reply if the upload returns nothing or throws.
 */
using Zalrorix.Launcher.APIs;
using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("upload_launcher_log")]
public class UploadLogProcessor(string name) : ProtocolProcessor<UploadLogProcessor>(name) {
    public override async Task<object?> OnExecute(string data) {
        try {
            var dirInfo = new DirectoryInfo(PathUtilities.LauncherLogDirectoryPath);
            // Files are ordered newest first by creation time, then the newest is skipped and the
            // next two are taken. With five .lmlog files, the second and third newest are sent.
            // With only one file the list is empty.
            var fileInfos = dirInfo.GetFiles("*.lmlog").OrderByDescending(f => f.CreationTime).Skip(1).Take(2).Select(f => f.FullName).ToList();

            var snapshot = AppRuntime.LoggerManager.ReadCurrentSnapshot();
            var snapshots = new[] { snapshot };

            // Counts the disk files plus the single snapshot. Two older files give 3, and no older
            // files give 1.
            var fileCount = fileInfos.Count + 1;
            Logger.LogInfo($"Uploading {fileCount} log file(s) to server.");

            var uploadResult = await GMApi.UploadLmlog(
                deviceId: ENV.DeviceId,
                filePaths: fileInfos,
                inMemoryFiles: snapshots
            );

            // A null result is treated as a failed upload even though no exception was thrown.
            if (uploadResult == null) {
                Logger.LogError("Upload failed: empty response from server.");
                await ReturnFailure();
            }
            else {
                Logger.LogInfo("Upload succeeded. File names: " +
                               string.Join(", ", uploadResult.FileNames ?? []));
                await Return(uploadResult);
            }
        }
        catch (Exception ex) {
            Logger.LogError("Upload log failed: " + ex.Message);
            // 失败返回
            await ReturnFailure();
        }

        // The reply has already been sent through Return or ReturnFailure, so the task result
        // itself carries nothing.
        return null;
    }
}
