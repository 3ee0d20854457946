using Microsoft.Data.Sqlite;

namespace SessionsPro.Core;

/// <summary>Whether a Cursor is signed in, read from its state database.</summary>
public static class CursorSignIn
{
    private const string TokenKey = "cursorAuth/accessToken";

    /// <summary>True when that user-data folder's Cursor holds an access token.</summary>
    public static bool IsSignedIn(string userData)
    {
        var database = Path.Combine(userData, "User", "globalStorage", "state.vscdb");
        if (!File.Exists(database))
            return false;
        try
        {
            // Read-only, so a running Cursor isn't disturbed.
            using var connection = CursorImporter.Open(database, SqliteOpenMode.ReadOnly);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT value FROM ItemTable WHERE key = $key";
            command.Parameters.AddWithValue("$key", TokenKey);
            return command.ExecuteScalar() switch
            {
                string text => text.Trim().Length > 0,
                byte[] bytes => bytes.Length > 0,
                _ => false,
            };
        }
        catch (SqliteException)
        {
            return false;
        }
    }
}
