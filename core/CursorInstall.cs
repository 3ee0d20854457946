namespace SessionsPro.Core;

/// <summary>The installed stable Cursor: its program and the folders its normal run uses.</summary>
public sealed record CursorInstall(string ExePath, string DefaultUserData, string DefaultExtensions)
{
    /// <summary>The per-user install, else the machine-wide one; null when neither is there.</summary>
    public static CursorInstall? Find()
    {
        var exe = new[]
        {
            InFolder(Environment.SpecialFolder.LocalApplicationData, "Programs", "cursor", "Cursor.exe"),
            InFolder(Environment.SpecialFolder.ProgramFiles, "cursor", "Cursor.exe"),
        }.FirstOrDefault(File.Exists);
        if (exe is null)
            return null;
        return new CursorInstall(exe,
            InFolder(Environment.SpecialFolder.ApplicationData, "Cursor")!,
            InFolder(Environment.SpecialFolder.UserProfile, ".cursor", "extensions")!);
    }

    /// <summary>
    /// A path under a system folder, whether or not that folder exists yet; null where the
    /// system has no such folder, so that it never turns into a relative path.
    /// </summary>
    private static string? InFolder(Environment.SpecialFolder folder, params string[] parts) =>
        Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify) is { Length: > 0 } root ? Path.Combine([root, .. parts]) : null;
}
