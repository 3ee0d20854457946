using System.Text.Json;
using System.Text.Json.Serialization;

namespace SessionsPro.Core;

/// <summary>
/// The profile list in profiles.json. Every save keeps the copy it replaces as the last good
/// one, which a load falls back to when the file can't be read.
/// </summary>
public sealed class ProfileStore(string path)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private string LastGood => path + ".bak";
    private string Unreadable => path + ".unreadable";

    /// <summary>What went wrong with the list, for the window's banner; null normally.</summary>
    public string? Notice { get; private set; }

    public void DismissNotice() => Notice = null;

    /// <summary>A new list on every call; no file gives an empty list.</summary>
    public List<Profile> Load()
    {
        try
        {
            return Read(path) ?? [];
        }
        catch (JsonException)
        {
        }
        // Kept aside, so the next save doesn't overwrite it.
        File.Move(path, Unreadable, overwrite: true);
        try
        {
            if (Read(LastGood) is { } restored)
            {
                File.Copy(LastGood, path, overwrite: true);
                Notice = "Your profile list couldn’t be read, so the last good copy was restored. "
                    + $"The unreadable file was kept as {Unreadable}.";
                return restored;
            }
        }
        catch (JsonException)
        {
        }
        Notice = "Your profile list couldn’t be read, and there was no earlier copy to go back to. "
            + $"The unreadable file was kept as {Unreadable}; your profiles’ folders are untouched.";
        return [];
    }

    /// <summary>
    /// Replaces the file whole. Throws IOException or UnauthorizedAccessException when it
    /// can't.
    /// </summary>
    public void Save(List<Profile> profiles) =>
        StateFiles.Write(path, JsonSerializer.Serialize(profiles, Json), backup: LastGood);

    /// <summary>The list in that file, or null when there is none; throws JsonException when it's unreadable.</summary>
    private static List<Profile>? Read(string file) =>
        StateFiles.Read(file) is { } text
            ? JsonSerializer.Deserialize<List<Profile>>(text, Json) ?? throw new JsonException("no list")
            : null;
}
