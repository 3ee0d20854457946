namespace SessionsPro.App;

/// <summary>
/// A small diagnostic log in %LOCALAPPDATA%\SessionsProForCursor\logs. Best-effort;
/// user-visible failures live in the window message instead.
/// </summary>
internal static class Log
{
    private static readonly string LogFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SessionsProForCursor", "logs", "app.log");
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                var info = new FileInfo(LogFile);
                // Past about 1 MB the log is rotated to .1, keeping at most about 2 MB on disk.
                if (info.Exists && info.Length > 1_000_000)
                    File.Move(LogFile, LogFile + ".1", overwrite: true); // Keep one previous log.
                // Local time is used for readability; entries around a daylight-saving change may
                // look out of order.
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

}
