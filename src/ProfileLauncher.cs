/*
 * Opens a profile by starting the Cursor install found by the services with that profile's folder,
 * arguments and environment, or brings its window forward if it is already open.
 */
using System;
using System.Diagnostics;
using System.IO;
using SessionsPro.Core;

namespace SessionsPro.App
{
    /// <summary>Opens one profile: starts Cursor against its data folder.</summary>
    internal sealed class ProfileLauncher
    {
        private readonly AppServices _services;

        public ProfileLauncher(AppServices services) => _services = services;

        public void Open(Profile profile)
        {
            // With no Cursor install found this throws, and its message is written for the user.
            var cursor = _services.Cursor ?? throw new InvalidOperationException(
                "Cursor isn’t installed on this PC. Your accounts open once it is.");
            // Already open: bring that window to the front instead of starting a second one.
            if (CursorWindows.BringToFront(profile))
                return;
            // Every folder the launch names is created first, so the new process finds them in
            // place.
            foreach (var name in LaunchEnvironment.Folders) Directory.CreateDirectory(LaunchEnvironment.Folder(name, profile.DataDirectory));
            var psi = new ProcessStartInfo(cursor.ExePath, LaunchEnvironment.Arguments(profile.DataDirectory)) { UseShellExecute = false };
            // These variables reach only the new process, which is why UseShellExecute is false.
            foreach (var (key, value) in LaunchEnvironment.Variables(profile.DataDirectory)) psi.Environment[key] = value;
            Process.Start(psi)?.Dispose();
            Log.Write("open " + profile.DisplayName);
        }
    }
}
