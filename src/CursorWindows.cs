using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Which Cursor windows belong to a profile, found through the profile's lock
/// record, and ways to close a profile's Cursor.
/// </summary>
static class CursorWindows
{
    static readonly TimeSpan WindowsGoneGrace = TimeSpan.FromSeconds(8);   // see the loop below

    /// The profile's Cursor main process, or 0.  A dead record, or a recycled
    /// pid, is no match.
    public static uint MainProcessId(string userData)
    {
        if (CursorLock.Read(userData) is not { } record) return 0;
        var (pid, since) = record;
        try
        {
            using var process = Process.GetProcessById(pid);
            // The pid counts only when the process name and start time match the lock record, so a
            // reused pid of another process gives 0.
            return (uint)(CursorLock.IsOwner(process.ProcessName, process.StartTime.ToUniversalTime(), since)
                ? pid : 0);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // A process that exited or cannot be read counts as not running.
            return 0;   // no such process
        }
    }

    public static uint MainProcessId(Profile profile) =>
        MainProcessId(LaunchEnvironment.UserDataOf(profile));

    public static bool IsRunning(Profile profile) => MainProcessId(profile) != 0;

    /// Whether the profile's Cursor has a visible window.
    public static bool HasWindow(Profile profile)
    {
        var pid = MainProcessId(profile);
        return pid != 0 && TopLevelWindows(pid).Count > 0;
    }

    /// What the main window's Status column shows: is Cursor open for this profile.
    public static string StatusText(Profile profile)
    {
        return IsRunning(profile) ? "Running" : "Not running";
    }

    /// <summary>Which stored profile is running from each process id.</summary>
    public static Dictionary<uint, Profile> RunningByProcess(IEnumerable<Profile> profiles)
    {
        var owners = new Dictionary<uint, Profile>();
        foreach (var profile in profiles)
            if (MainProcessId(profile) is var pid && pid != 0)
                owners[pid] = profile;
        return owners;
    }

    /// The visible top-level Cursor windows of that process.
    public static List<nint> TopLevelWindows(uint pid)
    {
        var result = new List<nint>();
        Native.EnumWindows((hwnd, _) =>
        {
            // Only visible Chromium-class windows with a title count, so hidden helper windows do
            // not keep a profile "open".
            if (Native.ProcessId(hwnd) == pid
                && Native.IsWindowVisible(hwnd)
                && Native.ClassName(hwnd) == "Chrome_WidgetWin_1"
                && Native.WindowText(hwnd).Length > 0)
            {
                result.Add(hwnd);
            }
            return true;
        }, nint.Zero);
        return result;
    }

    public static bool BringToFront(Profile profile)
    {
        var pid = MainProcessId(profile);
        if (pid == 0) return false;
        var hwnd = TopLevelWindows(pid).FirstOrDefault();
        if (hwnd == nint.Zero) return false;
        if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, 9);   // SW_RESTORE
        Native.SetForegroundWindow(hwnd);
        return true;
    }

    /// <summary>
    /// Closes the profile's Cursor by asking its windows to close, and waits.
    /// Returns false when a window stays open and Cursor is left running.
    /// </summary>
    public static Task<bool> QuitAsync(Profile profile) =>
        CloseAsync(MainProcessId(profile), profile.DisplayName, TimeSpan.FromSeconds(30), force: false);

    /// <summary>
    /// Closes the profile's Cursor for the license, ending it if it lingers.
    /// </summary>
    public static Task<bool> QuitForLicenseAsync(Profile profile) =>
        CloseAsync(MainProcessId(profile), profile.DisplayName, TimeSpan.FromSeconds(30), force: true);

    public static void ForceQuit(Profile profile)
    {
        var pid = MainProcessId(profile);
        if (pid == 0) return;
        try { using var p = Process.GetProcessById((int)pid); p.Kill(entireProcessTree: true); }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    static async Task<bool> CloseAsync(uint pid, string name, TimeSpan timeout, bool force)
    {
        // No process means nothing to close, which counts as success.
        if (pid == 0) return true;
        Process process;
        try { process = Process.GetProcessById((int)pid); }
        catch (ArgumentException) { return true; }
        using (process)
        {
            var windows = TopLevelWindows(pid);
            foreach (var hwnd in windows)
                Native.PostMessage(hwnd, Native.WM_CLOSE, nint.Zero, nint.Zero);

            // Cursor's own quit needs time beyond its windows closing.  Once every
            // window is gone, leave a grace period for that trailing work, then
            // treat a still-running main process as stuck and end its tree.
            var started = DateTime.UtcNow;
            // With no windows to begin with, the grace period starts at once.
            DateTime? windowsGoneAt = windows.Count == 0 ? started : null;
            while (!HasExited(process) && DateTime.UtcNow - started < timeout)
            {
                if (windowsGoneAt is null && TopLevelWindows(pid).Count == 0)
                    windowsGoneAt = DateTime.UtcNow;
                // Example: windows gone at 3 s, the loop stops at 11 s at the latest, well within
                // the 30 s timeout.
                if (windowsGoneAt is { } gone && DateTime.UtcNow - gone >= WindowsGoneGrace)
                    break;   // windows gone and nothing left that we should wait on
                await Task.Delay(250);
            }
            if (HasExited(process)) { Log.Write($"{name}: Cursor quit on its own"); return true; }

            // Without force a window still open means the user may be answering a prompt in
            // Cursor, so the process is left alone.
            if (!force && TopLevelWindows(pid).Count > 0)
            {
                Log.Write($"{name}: a window stayed open, Cursor left running");
                return false;
            }

            Log.Write($"{name}: ending Cursor");
            try
            {
                // The whole tree is ended because Cursor's helper processes would otherwise
                // outlive the main one.
                process.Kill(entireProcessTree: true);
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await process.WaitForExitAsync(wait.Token);
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or OperationCanceledException or Win32Exception or AggregateException)
            {
                // Lost the race with the process exiting on its own, or a process we
                // cannot touch: either way it is done being our problem to finish.
                Log.Write("quit Cursor: " + ex.Message);
            }
            return true;
        }
    }

    static bool HasExited(Process p)
    {
        try { return p.HasExited; }
        catch (InvalidOperationException) { return true; }
        catch (Win32Exception) { return false; }
    }
}
