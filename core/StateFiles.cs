using System.Text.Json;

namespace SessionsPro.Core;

/// <summary>
/// Small files in the app's state folder. Each is written aside and then swapped in, so a
/// crash never leaves half a file; reads let the other process swap a file meanwhile.
/// </summary>
internal static class StateFiles
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The file's text, or null when there is no such file.</summary>
    public static string? Read(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces the file whole. With a backup path, the file it replaces is kept there.
    /// </summary>
    public static void Write(string path, string text, string? backup = null)
    {
        // Each process writes its own aside file, so the app and the preview checker never
        // write into the same one.
        var aside = $"{path}.{Environment.ProcessId}.tmp";
        using (var stream = new FileStream(aside, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            using var writer = new StreamWriter(stream);
            writer.Write(text);
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
        if (backup is not null && File.Exists(path))
            File.Replace(aside, path, backup);
        else
            File.Move(aside, path, overwrite: true);
    }

    /// <summary>The record in that file; null when there is none or it can't be read.</summary>
    public static T? ReadJson<T>(string path) where T : class
    {
        try
        {
            return Read(path) is { } text ? JsonSerializer.Deserialize<T>(text, Json) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static void WriteJson<T>(string path, T record) => Write(path, JsonSerializer.Serialize(record, Json));
}
