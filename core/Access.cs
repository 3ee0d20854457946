namespace SessionsPro.Core;

/// <summary>What the license allows right now. The cases below are the only ones.</summary>
public abstract record Access
{
    private Access()
    {
    }

    /// <summary>No preview yet: it starts once a running profile is signed in.</summary>
    public sealed record NotStarted : Access;

    public sealed record Evaluating(TimeSpan Remaining) : Access;

    /// <summary>The preview is over and no license verifies.</summary>
    public sealed record Expired : Access;

    public sealed record Licensed(LicenseVerifier.Payload Payload) : Access;
}
