using System.ComponentModel;
using System.Diagnostics;
using Zalrorix.Launcher.Logger;
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Components;

/// <summary>
/// Outcome of starting the updater; ErrorMessage is set only by Failed.
/// </summary>
public class SelfUpdateLaunchResult
{
    public SelfUpdateLaunchStatus Status { get; init; }

    public string? ErrorMessage { get; init; }

    public static SelfUpdateLaunchResult Failed(string message)
    {
        return new SelfUpdateLaunchResult { Status = SelfUpdateLaunchStatus.Failed, ErrorMessage = message };
    }
}

/// <summary>
/// Starts the updater elevated from a temporary copy, because the updater refuses to extract into
/// its own folder, which is the launcher's.
/// </summary>
public class SelfUpdateService
{
    private const string UPDATER_EXE_NAME = "Zalrorix.LauncherUpdater.exe";

    // The user declined the elevation prompt.
    private const int ERROR_CANCELLED = 1223;

    private static ILogger Logger { get; } = AppRuntime.CreateLogger<SelfUpdateService>();

    public static Task<SelfUpdateLaunchResult> LaunchAsync(string updateUrl)
    {
        return Task.Run(() =>
        {
            try
            {
                // Trimmed so the install directory passed to the updater has no trailing
                // separator.
                var launcherDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
                var updaterSource = Path.Combine(launcherDirectory, UPDATER_EXE_NAME);
                if (!File.Exists(updaterSource))
                {
                    return SelfUpdateLaunchResult.Failed("Updater not found: " + updaterSource);
                }

                // A fresh GUID folder for each launch, so an earlier copy that may still be
                // running or locked is never overwritten.
                var updaterDirectory = Path.Combine(Path.GetTempPath(), "ZalrorixLauncherUpdater", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(updaterDirectory);
                var updaterPath = Path.Combine(updaterDirectory, UPDATER_EXE_NAME);
                // Running a copy from temp leaves the launcher folder, including the updater's own
                // file there, free to be replaced.
                File.Copy(updaterSource, updaterPath, true);

                // The runas verb needs UseShellExecute. The arguments follow UpdaterArgs.Parse
                // order: zip URL, install directory, log directory, then this process ID for the
                // updater to wait on.
                var startInfo = new ProcessStartInfo(updaterPath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = updaterDirectory,
                    ArgumentList =
                    {
                        updateUrl,
                        launcherDirectory,
                        PathUtilities.LauncherLogDirectoryPath,
                        Environment.ProcessId.ToString()
                    }
                };
                // Only the process handle is released; the updater keeps running. A null return is
                // still reported as Started.
                Process.Start(startInfo)?.Dispose();
                Logger.LogInfo("Launcher updater started: " + updaterPath);
                return new SelfUpdateLaunchResult { Status = SelfUpdateLaunchStatus.Started };
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ERROR_CANCELLED)
            {
                // Declining the elevation prompt is reported as Cancelled, not Failed.
                Logger.LogWarning("Launcher updater elevation was declined.");
                return new SelfUpdateLaunchResult { Status = SelfUpdateLaunchStatus.Cancelled };
            }
            catch (Exception e)
            {
                // Any other error, including a failed copy, becomes Failed with its message.
                return SelfUpdateLaunchResult.Failed(e.Message);
            }
        });
    }
}
