namespace SessionsPro.Core;

/// <summary>A cursorsessions: link from the checkout pages.</summary>
public abstract record ActivationLink
{
    private const string Scheme = "cursorsessions:";

    private ActivationLink()
    {
    }

    /// <summary>cursorsessions:activate?key=…</summary>
    public sealed record Activate(string Key) : ActivationLink;

    /// <summary>cursorsessions:computers-added, after extra computers were bought.</summary>
    public sealed record ComputersAdded : ActivationLink;

    /// <summary>The link's meaning, or null for a link this app doesn't know.</summary>
    public static ActivationLink? Parse(string link)
    {
        if (!link.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            return null;
        // The cursorsessions:// form reads the same, with or without a slash after its name.
        var rest = link[Scheme.Length..].TrimStart('/');
        var mark = rest.IndexOf('?');
        var action = (mark >= 0 ? rest[..mark] : rest).TrimEnd('/');
        var query = mark >= 0 ? rest[(mark + 1)..] : "";
        if (action.Equals("computers-added", StringComparison.OrdinalIgnoreCase))
            return new ComputersAdded();
        if (!action.Equals("activate", StringComparison.OrdinalIgnoreCase))
            return null;
        var key = query.Split('&')
            .Select(pair => pair.Split('=', 2))
            .Where(pair => pair.Length == 2 && pair[0] == "key")
            .Select(pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')).Trim())
            .FirstOrDefault();
        return string.IsNullOrEmpty(key) ? null : new Activate(key);
    }
}

/// <summary>Names the pipe that a second launch hands its arguments over.</summary>
public static class SingleInstance
{
    /// <summary>One name for each user and sign-in session; without a SID, one for each session.</summary>
    public static string PipeName(string? userSid, int sessionId) =>
        userSid is null
            ? $"SessionsProForCursor.{sessionId}"
            : $"SessionsProForCursor.{userSid}.{sessionId}";
}
