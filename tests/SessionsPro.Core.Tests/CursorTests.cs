/*
 * Exercises the Core types that find the per-user install, build launch arguments, read the lock
 * and sign-in state, import a setup and stamp window titles, each against files made under a fresh
 * temp folder. Put writes a file by relative path and creates its folders first. WithHome points
 * HOME at that folder with both XDG variables cleared, then restores all three. MakeStateDatabase
 * builds the SQLite table that CursorSignIn reads, with or without an access token.
 */
using Microsoft.Data.Sqlite;
using SessionsPro.Core;

namespace SessionsPro.Core.Tests;

public sealed class CursorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temp folder, and
    /// Dispose deletes it with everything Put wrote.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cursor").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Writes text, an empty JSON object unless given, at a path relative to the temp folder after
    /// making any missing folders, and returns the full path.
    /// </summary>
    private string Put(string relative, string text = "{}")
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Runs test with HOME set to home and both XDG variables unset, so lookups can only resolve
    /// under HOME; the finally puts back all three earlier values, null ones included, even when an
    /// assertion throws.
    /// </summary>
    private static void WithHome(string home, Action test)
    {
        string[] names = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME"];
        var saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        try { test(); }
        finally
        {
            for (var i = 0; i < names.Length; i++)
                Environment.SetEnvironmentVariable(names[i], saved[i]);
        }
    }

    [Fact]
    public void FindLocatesThePerUserInstallUnderHome()
    {
        // Before the exe exists Find must give null; once Put creates it, the same home must yield
        // that exe and the .config and .cursor default folders.
        WithHome(_dir, () => Assert.Null(CursorInstall.Find()));
        var exe = Put(".local/share/Programs/cursor/Cursor.exe", "");

        WithHome(_dir, () =>
        {
            var found = CursorInstall.Find();
            Assert.NotNull(found);
            Assert.Equal(exe, found.ExePath);
            Assert.Equal(Path.Combine(_dir, ".config", "Cursor"), found.DefaultUserData);
            Assert.Equal(Path.Combine(_dir, ".cursor", "extensions"), found.DefaultExtensions);
        });
    }

    [Fact]
    public void ArgumentsKeepPathsWithSpacesWhole()
    {
        // A folder name with a space checks that each path argument is quoted whole.
        var folder = Path.Combine(_dir, "A B");
        Assert.Equal($"--user-data-dir \"{Path.Combine(folder, "user-data")}\" --extensions-dir \"{Path.Combine(folder, "extensions")}\"",
            LaunchEnvironment.Arguments(folder));
        // The VSCODE_EXTENSIONS value handed to the launched process must equal Folder's path for
        // the same profile root.
        Assert.Equal(LaunchEnvironment.Folder("extensions", "/p"), LaunchEnvironment.Variables("/p")["VSCODE_EXTENSIONS"]);
    }

    [Fact]
    public void TheLockNamesItsCursorOnlyWhileThatProcessIsTheOneThatWroteIt()
    {
        Assert.Null(CursorLock.Read(_dir));
        // The lock holds a process id and a newline; its write time is pinned to a fixed UTC value
        // so the time Read returns can be compared exactly.
        var file = Put("code.lock", "4242\n");
        var written = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(file, written);

        var (pid, since) = CursorLock.Read(_dir)!.Value;
        Assert.Equal((4242, written), (pid, since));
        // IsOwner is expected true for cursor started 3 minutes before the write, and false for
        // Cursor started a minute after it and for notepad.
        Assert.True(CursorLock.IsOwner("cursor", written.AddMinutes(-3), since));
        Assert.False(CursorLock.IsOwner("Cursor", written.AddMinutes(1), since));
        Assert.False(CursorLock.IsOwner("notepad", written.AddMinutes(-3), since));
        // Text that is not a number must read as no lock.
        Put("code.lock", "gone");
        Assert.Null(CursorLock.Read(_dir));
    }

    private void MakeStateDatabase(string userData, string? token)
    {
        var file = Path.Combine(userData, "User", "globalStorage", "state.vscdb");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // With Pooling=False the file is let go when the connection is disposed, so Dispose can
        // delete the temp folder.
        using var connection = new SqliteConnection($"Data Source={file};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // A null token goes in as DBNull, so that row holds SQL NULL instead of text.
        command.CommandText = "CREATE TABLE ItemTable (key TEXT UNIQUE ON CONFLICT REPLACE, value BLOB);"
            + "INSERT INTO ItemTable VALUES ('other', 'x'), ('cursorAuth/accessToken', $token);";
        command.Parameters.AddWithValue("$token", (object?)token ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    [Fact]
    public void SignedInOnlyWithAnAccessToken()
    {
        var signedIn = Path.Combine(_dir, "in");
        var signedOut = Path.Combine(_dir, "out");
        MakeStateDatabase(signedIn, "token");
        MakeStateDatabase(signedOut, null);
        // A file that isn't SQLite, and a folder with no database at all, must both count as
        // signed out rather than throw.
        Put("broken/User/globalStorage/state.vscdb", "not a database");

        Assert.True(CursorSignIn.IsSignedIn(signedIn));
        Assert.False(CursorSignIn.IsSignedIn(signedOut));
        Assert.False(CursorSignIn.IsSignedIn(Path.Combine(_dir, "broken")));
        Assert.False(CursorSignIn.IsSignedIn(Path.Combine(_dir, "none")));
    }

    [Fact]
    public void ImportCopiesTheSetupAndLeavesCachesAndTheLockBehind()
    {
        var from = Path.Combine(_dir, "from");
        Put("from/User/settings.json", "{\"a\":1}");
        Put("from/code.lock", "1");
        Put("from/Cache/data", "x");
        Put("from/logs/main.log", "x");
        Put("ext/publisher.extension-1.0.0/package.json");
        MakeStateDatabase(from, "token");
        var to = Path.Combine(_dir, "profile");

        // The last argument answers whether the editor is running; false lets the copy proceed.
        CursorImporter.Import(from, Path.Combine(_dir, "ext"), Path.Combine(to, "user-data"), Path.Combine(to, "extensions"), () => false);

        Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(to, "user-data", "User", "settings.json")));
        Assert.True(File.Exists(Path.Combine(to, "extensions", "publisher.extension-1.0.0", "package.json")));
        // The copied state database still holds the token, so the new user-data folder counts as
        // signed in.
        Assert.True(CursorSignIn.IsSignedIn(Path.Combine(to, "user-data")));
        Assert.False(File.Exists(Path.Combine(to, "user-data", "code.lock")));
        Assert.False(Directory.Exists(Path.Combine(to, "user-data", "Cache")));
        Assert.False(Directory.Exists(Path.Combine(to, "user-data", "logs")));
    }

    [Fact]
    public void ImportRefusesWhileCursorRunsOrWhenThereIsNothingToCopy()
    {
        Put("from/User/keybindings.json", "[]");
        var to = Path.Combine(_dir, "to");

        // With the running check giving true, Import throws a Failure whose message asks to quit;
        // a source folder that doesn't exist throws too, and neither attempt creates the target.
        var running = Assert.Throws<CursorImporter.Failure>(() =>
            CursorImporter.Import(Path.Combine(_dir, "from"), Path.Combine(_dir, "ext"), to, to, () => true));
        Assert.Contains("Quit Cursor", running.Message);
        Assert.Throws<CursorImporter.Failure>(() =>
            CursorImporter.Import(Path.Combine(_dir, "empty"), Path.Combine(_dir, "ext"), to, to, () => false));
        Assert.False(Directory.Exists(to));
    }

    [Fact]
    public void TheBaseTitleSurvivesARename()
    {
        const string title = "main.ts - app - Cursor";
        // Desired gives "[Work] main.ts - app - Cursor". Base tries the earlier name, then the
        // desired one, so it strips "[Work] " here, "[Client] " with no earlier name below, and
        // hands back an unstamped title unchanged.
        var stampedOld = WindowTitles.Desired(title, "Work");

        Assert.Equal(title, WindowTitles.Base(stampedOld, "Work", "Client"));
        Assert.Equal(title, WindowTitles.Base(WindowTitles.Desired(title, "Client"), null, "Client"));
        Assert.Equal(title, WindowTitles.Base(title, "Work", "Client"));
        Assert.NotEqual(stampedOld, WindowTitles.Desired(title, "Client"));
    }
}
