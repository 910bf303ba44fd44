/*
 * Shared enumerations and string constants for the launcher's environment, task phases, resource
 * categories and status codes.
 */
using Zalrorix.Launcher.Tasks.Core;

namespace Zalrorix.Launcher.Models;

public enum LauncherEnv
{
    Prod,
    Beta,
    DEV,
}

public enum TaskState
{
    /// <summary>
    /// Default is the first member, so a zero-initialised TaskState reads as Default.
    /// </summary>
    Default,
    UpdatingLauncher,
    LauncherDownloadPaused,
    LauncherDownloaded,
    InstallingLauncher,
    UpdatingGame,
    GameDownloadPaused,
    GameDownloaded,
    InstallingGame,
    RepairingGame,
    Playing,
    UninstallingGame,
    UpdatingResource,
    ResourceDownloadPaused,
    PreDownloadResourceStart,
    PreDownloadResourcePaused
}

public enum ZalrorixResourceType
{
    /// <summary>
    /// Explicit values fix the integer mapping, so reordering members leaves casts that rely on
    /// these numbers unchanged.
    /// </summary>
    Assets=0,
    ClientStatic=1,
    Dll=2,
    RawFile=3,
}

public static class StatusCode
{
    /// <summary>
    /// Values are lowercase wire strings, and several differ from their constant names:
    /// LAUNCHER_DOWNLOADING maps to starter_download and PAUSING to pause.
    /// </summary>
    public const string DOWNLOADING = "downloading";
    public const string LAUNCHER_DOWNLOADING = "starter_download";
    public const string DOWNLOAD_COMPLETE = "download_complete";
    public const string PAUSING = "pause";
    public const string VERIFYING = "verifying";
    public const string PLAYING = "playing";
    public const string WAIT_TO_DOWNLOAD = "wait_download";
    public const string WAIT_TO_UPDATE = "wait_update";
    public const string EMPTY = "empty";
    public const string INSTALLING = "installing";
    public const string INSTALLED = "installed";
    public const string UNINSTALLING = "uninstalling";
    public const string READY = "ready";
}
