using System.IO;
using Microsoft.Win32;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Everything the windows need: directories, the profile store and the
/// license state.  Created once when the app
/// starts; windows receive it rather than building their own.
/// </summary>
sealed class AppServices
{
    public string StateDirectory { get; }

    /// Where new profile folders are placed by default.
    public string ProfilesRoot { get; }

    public ProfileStore Store { get; }

    public LicenseState License { get; }

    /// This machine's id for the license, derived from its machine GUID.
    public string DeviceId { get; }

    public LicenseClient LicenseClient { get; } = new();

    public string AppVersion { get; } =
        typeof(AppServices).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public AppServices()
    {
        StateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SessionsProForCursor");
        ProfilesRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "CursorProfiles");
        // Created before the store and license state, which keep their files in it.
        Directory.CreateDirectory(StateDirectory);
        Store = new ProfileStore(Path.Combine(StateDirectory, "profiles.json"));
        License = new LicenseState(StateDirectory);
        // The device id depends on the machine GUID, so it stays the same across runs on one
        // machine.
        DeviceId = LicenseVerifier.DeviceId(MachineGuid());
    }

    /// The Cursor installation that profiles launch, or null.
    public CursorInstall? Cursor => CursorInstall.Find();

    /// A free folder under ProfilesRoot for a new profile named `name`.
    public string ProfileFolder(string name)
    {
        var safe = Profile.SafeFolderName(name);
        var path = Path.Combine(ProfilesRoot, safe);
        // Suffixes start at 2: "Work", then "Work 2", "Work 3", until the folder does not exist
        // yet.
        for (var n = 2; Directory.Exists(path); n++)
            path = Path.Combine(ProfilesRoot, $"{safe} {n}");
        return path;
    }

    static string MachineGuid()
    {
        // The 64-bit view is opened explicitly so a 32-bit process reads the same value.
        using var view = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // Without the key or value the machine name is used, which gives a different device id
        // than the GUID.
        return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
    }
}
