using Microsoft.Data.Sqlite;

namespace SessionsPro.Core;

/// <summary>A SQLite error while copying Cursor's databases.</summary>
public sealed class SqliteFailure(string message, Exception inner) : Exception(message, inner);

/// <summary>Copies the normal Cursor's setup into a new profile's folders.</summary>
public static class CursorImporter
{
    /// <summary>Why nothing was copied, in words shown to the user as they stand.</summary>
    public sealed class Failure(string message) : Exception(message);

    /// <summary>Whether the normal Cursor holds anything worth copying.</summary>
    public static bool HasImportableData(string userData, string extensions)
    {
        var user = Path.Combine(userData, "User");
        return File.Exists(Path.Combine(user, "settings.json"))
            || File.Exists(Path.Combine(user, "keybindings.json"))
            || Directory.Exists(Path.Combine(user, "snippets"))
               && Directory.EnumerateFiles(Path.Combine(user, "snippets")).Any()
            || File.Exists(Path.Combine(user, "globalStorage", "state.vscdb"))
            || Directory.Exists(extensions) && Directory.EnumerateDirectories(extensions).Any();
    }

    /// <summary>
    /// Copies the whole user-data folder but for caches, logs, crash dumps and the lock
    /// file, and the extensions folder. File errors pass as IOException or
    /// UnauthorizedAccessException.
    /// </summary>
    public static void Import(string fromUserData, string fromExtensions, string toUserData, string toExtensions,
        Func<bool> isRunning)
    {
        if (isRunning())
            throw new Failure("Quit Cursor first, then try again: its files change while it runs, so they can’t be copied now.");
        if (!HasImportableData(fromUserData, fromExtensions))
            throw new Failure("Your current Cursor has no settings, extensions or sign-in to copy yet.");
        if (Directory.Exists(fromUserData))
            CopyFolder(fromUserData, toUserData, userData: true);
        if (Directory.Exists(fromExtensions))
            CopyFolder(fromExtensions, toExtensions, userData: false);
    }

    private static void CopyFolder(string from, string to, bool userData)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
        {
            var name = Path.GetFileName(file);
            // The lock file names the normal Cursor's process; a database's journal is already
            // in the backup of the database itself.
            if (userData && name == CursorLock.FileName || name.Contains(".vscdb-", StringComparison.OrdinalIgnoreCase))
                continue;
            if (name.EndsWith(".vscdb", StringComparison.OrdinalIgnoreCase))
                CopyDatabase(file, Path.Combine(to, name));
            else
                File.Copy(file, Path.Combine(to, name));
        }
        foreach (var folder in Directory.EnumerateDirectories(from))
        {
            var name = Path.GetFileName(folder);
            if (userData && IsLeftBehind(name))
                continue;
            CopyFolder(folder, Path.Combine(to, name), userData);
        }
    }

    /// <summary>Caches, logs and crash dumps: Cursor makes them anew.</summary>
    private static bool IsLeftBehind(string folder) =>
        folder.Contains("cache", StringComparison.OrdinalIgnoreCase)
        || folder.Equals("logs", StringComparison.OrdinalIgnoreCase)
        || folder.StartsWith("crash", StringComparison.OrdinalIgnoreCase);

    /// <summary>SQLite's own backup, so the copy is consistent.</summary>
    private static void CopyDatabase(string from, string to)
    {
        try
        {
            using var source = Open(from, SqliteOpenMode.ReadOnly);
            using var target = Open(to, SqliteOpenMode.ReadWriteCreate);
            source.BackupDatabase(target);
        }
        catch (SqliteException ex)
        {
            throw new SqliteFailure($"{Path.GetFileName(from)}: {ex.Message}", ex);
        }
    }

    /// <summary>An open connection to one of Cursor's databases, kept out of the pool so no file stays open.</summary>
    internal static SqliteConnection Open(string file, SqliteOpenMode mode)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = mode,
            Pooling = false,
        }.ToString());
        connection.Open();
        return connection;
    }
}
