namespace SessionsPro.Core;

/// <summary>
/// The lock file a running Cursor keeps in its user-data folder, code.lock, which holds its
/// main process id.
/// </summary>
public static class CursorLock
{
    public const string FileName = "code.lock";

    /// <summary>Allows for file times that are coarser than process start times.</summary>
    private static readonly TimeSpan Leeway = TimeSpan.FromSeconds(5);

    /// <summary>The process id in the lock file and when it was written (UTC); null when there is none.</summary>
    public static (int Pid, DateTime Since)? Read(string userData)
    {
        var file = Path.Combine(userData, FileName);
        try
        {
            if (!int.TryParse(StateFiles.Read(file)?.Trim(), out var pid) || pid <= 0)
                return null;
            return (pid, File.GetLastWriteTimeUtc(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the process with the recorded id is the Cursor that wrote the record: one
    /// started later only reuses the id.
    /// </summary>
    public static bool IsOwner(string processName, DateTime startTimeUtc, DateTime since) =>
        string.Equals(processName, "Cursor", StringComparison.OrdinalIgnoreCase)
        && startTimeUtc <= since + Leeway;
}
