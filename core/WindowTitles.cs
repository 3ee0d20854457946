namespace SessionsPro.Core;

/// <summary>The profile's name stamped on a Cursor window's title, and taken off again.</summary>
public static class WindowTitles
{
    public static string Desired(string baseTitle, string profileName) => Stamp(profileName) + baseTitle;

    /// <summary>
    /// The title without a stamp of either name. A title with no stamp is its own base.
    /// </summary>
    public static string Base(string title, string? stampedBefore, string desired)
    {
        foreach (var name in new[] { stampedBefore, desired })
            if (name is not null && title.StartsWith(Stamp(name), StringComparison.Ordinal))
                return title[Stamp(name).Length..];
        return title;
    }

    private static string Stamp(string profileName) => $"[{profileName}] ";
}
