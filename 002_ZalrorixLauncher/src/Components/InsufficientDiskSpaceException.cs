namespace Zalrorix.Launcher.Components;

/// <summary>
/// Thrown before a download or extraction that would not fit on the disk.
/// </summary>
public class InsufficientDiskSpaceException(long requiredSpace, long availableSpace, string path)
    : IOException($"Insufficient disk space at \"{path}\": {requiredSpace} bytes required, {availableSpace} bytes available.")
{
    // ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL as HRESULTs.
    private const int DISK_FULL_HRESULT = unchecked((int)0x80070070);
    private const int HANDLE_DISK_FULL_HRESULT = unchecked((int)0x80070027);

    public long RequiredSpace { get; } = requiredSpace;

    public static bool IsDiskSpaceError(Exception? exception)
    {
        return exception switch
        {
            null => false,
            InsufficientDiskSpaceException => true,
            IOException { HResult: DISK_FULL_HRESULT or HANDLE_DISK_FULL_HRESULT } => true,
            AggregateException aggregate => aggregate.InnerExceptions.Any(IsDiskSpaceError),
            _ => IsDiskSpaceError(exception.InnerException)
        };
    }
}
