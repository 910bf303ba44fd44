/*
 * Hands shortcut and launch work to the external zalrorix-installsvc.exe helper. Each method
 * starts one process with a subcommand and waits for it to exit. Any exception while starting or
 * waiting is logged by message and swallowed, and the helper's exit code is not read, so callers
 * get no success or failure result.
 */
using System.Diagnostics;

namespace Zalrorix.Launcher.Utilities;

public class InstallService
{
    public static Logger.ILogger Logger { get; } = AppRuntime.CreateLogger<InstallService>();

    public static async Task CreateShortcut()
    {
        Logger.LogInfo("Create game shortcut at desktop.");
        try
        {
            // The relative path resolves against the process's current working directory, so the
            // shortcut points at the launcher exe found there.
            string launcherPath = new FileInfo("./Zalrorix.Launcher.exe").FullName;
            // DeleteShortcut passes the same literal as its -n value, so change both together.
            string gameName = "绿梦：时空之声";

            using Process process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    FileName = "zalrorix-installsvc.exe",
                    Arguments = "create-shortcut " +
                      $"-p \"{launcherPath}\" " +
                      $"-n \"{gameName}\" " +
                      "--location Desktop " +
                      "--location StartMenu",
                    Verb = "runas"
                },
            };
            // The runas verb takes effect only because UseShellExecute is true here, so this start
            // can raise an elevation prompt. The other two methods start the helper without shell
            // execution and without a verb.
            process.Start();
            await process.WaitForExitAsync();
        }
        catch (Exception e)
        {
            Logger.LogError(e.Message);
        }
    }

    public static async Task DeleteShortcut()
    {
        Logger.LogInfo("Remove game shortcut from desktop.");
        try
        {
            string gameName = "绿梦：时空之声";

            using Process process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    FileName = "zalrorix-installsvc.exe",
                    Arguments = "delete-shortcut " +
                      $"-n \"{gameName}\" " +
                      "--location Desktop " +
                      "--location StartMenu",
                },
            };
            process.Start();
            await process.WaitForExitAsync();
        }
        catch (Exception e)
        {
            Logger.LogError(e.Message);
        }
    }

    public static async Task ExecuteApp(string path)
    {
        try
        {
            using Process process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    FileName = "zalrorix-installsvc.exe",
                    ArgumentList = { "execute", "-p", path ?? string.Empty },
                },
            };
            // ArgumentList quotes each element separately, so a path containing spaces reaches the
            // helper as one argument, and a null path becomes an empty one.
            process.Start();
            await process.WaitForExitAsync();
        }
        catch (Exception e)
        {
            Logger.LogError(e.Message);
        }
    }
}
