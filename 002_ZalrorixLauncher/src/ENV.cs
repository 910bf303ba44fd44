namespace Zalrorix.Launcher;

public static class ENV
{
    private const string DEVICE_ID_KEY = "Device.Id";

    /// <summary>
    /// The page the launcher window loads.
    /// </summary>
    public static string PageUrl => "https://launcher.example";

    public static Version? Version => typeof(ENV).Assembly.GetName().Version;

    /// <summary>
    /// Made once for this install and kept in the cache.
    /// </summary>
    public static string DeviceId
    {
        get
        {
            var deviceId = AppRuntime.Cache.GetString(DEVICE_ID_KEY);
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = Guid.NewGuid().ToString("N");
                AppRuntime.Cache.SetString(DEVICE_ID_KEY, deviceId);
            }

            return deviceId;
        }
    }
}
