namespace SessionsPro.Core;

/// <summary>How a profile's Cursor is started: on the profile's own folders.</summary>
public static class LaunchEnvironment
{
    private const string UserData = "user-data";
    private const string Extensions = "extensions";

    /// <summary>The sub-folders each profile has.</summary>
    public static IReadOnlyList<string> Folders { get; } = [UserData, Extensions];

    public static string Folder(string name, string dataDirectory) => Path.Combine(dataDirectory, name);

    public static string UserDataOf(Profile profile) => Folder(UserData, profile.DataDirectory);

    /// <summary>Cursor's command line for the profile in that folder.</summary>
    public static string Arguments(string dataDirectory) =>
        $"--user-data-dir {Quote(Folder(UserData, dataDirectory))} --extensions-dir {Quote(Folder(Extensions, dataDirectory))}";

    /// <summary>
    /// Set on top of the app's own environment. Cursor reads VSCODE_EXTENSIONS where no
    /// --extensions-dir is given, as in a cursor command run in the profile's own terminal.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Variables(string dataDirectory) =>
        new Dictionary<string, string> { ["VSCODE_EXTENSIONS"] = Folder(Extensions, dataDirectory) };

    /// <summary>Quoted, so that a path with spaces stays one argument.</summary>
    private static string Quote(string path) => "\"" + path + "\"";
}
