using Microsoft.Win32;

namespace Zalrorix.Launcher.Utilities;

/// <summary>
/// Starts the launcher with Windows through the current user's Run key.
/// </summary>
public static class AutoStartUtilities
{
    private const string RUN_KEY_PATH = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private const string VALUE_NAME = "ZalrorixLauncher";

    public static void Set(bool autoStart)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RUN_KEY_PATH);
        if (autoStart)
        {
            key.SetValue(VALUE_NAME, $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            key.DeleteValue(VALUE_NAME, false);
        }
    }
}
