using System.Threading.Tasks;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SessionsPro.Core;

namespace SessionsPro.App
{
    // Background process that closes open profiles once there's no valid license and the
    // close countdown has run out. Decides from the clock, not its own memory, so a restart
    // doesn't reset the countdown. Closing is reversible: reopening is just the user picking
    // the same profile again.
    internal static class PreviewWatcher
    {
        public const string Flag = "--watch-preview";
        /// <summary>
        /// Profiles close at most about 5 s after the countdown reaches zero.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Local\ scopes the name to the sign-in session, so each session runs its own checker.
        /// </summary>
        private const string MutexName = "Local\\SessionsProForCursor.PreviewWatcher";
        /// <summary>
        /// Held in a static for the process lifetime. If it were collected, its handle would close
        /// and the name would be free for a second checker.
        /// </summary>
        private static Mutex? _instance;

        // Start the checker whenever a profile opens. A second copy exits straight away.
        public static void Start(AppServices s)
        {
            // Decide from the state we already have: the countdown keeps ticking while we check, so a
            // second reading can only ever be less generous than this one.
            if (s.License.Access(s.DeviceId) is Access.Licensed) return;
            var exe = Environment.ProcessPath;
            if (exe is null) return;
            try
            {
                var psi = new ProcessStartInfo(exe, Flag) { UseShellExecute = false, CreateNoWindow = true };
                // Dispose only releases our handle to the child, and the checker keeps running.
                Process.Start(psi)?.Dispose();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                Log.Write("preview checker: " + ex.Message);
            }
        }

        // The body of that process: no window, just polls while profiles are open or the app is running.
        public static async Task RunAsync()
        {
            // Only the creator owns the mutex. If createdNew is false, a checker is already
            // running in this session.
            _instance = new Mutex(true, MutexName, out var createdNew);
            if (!createdNew) { _instance.Dispose(); _instance = null; return; }
            var services = new AppServices();
            Log.Write("preview checker started");
            while (true)
            {
                var access = services.License.Access(services.DeviceId);
                if (access is Access.Licensed) break;
                var running = services.Store.Load().Where(CursorWindows.IsRunning).ToList();
                // With no open profile and no main app there is nothing to watch. The next profile
                // that opens starts the checker again.
                if (running.Count == 0 && !AppRunning()) break;
                if (access is Access.Expired)
                {
                    var expiredAt = System.DateTimeOffset.UtcNow;
                    if (services.License.StartCloseCountdownIfNeeded(services.License.MeasuringTime(expiredAt) ?? expiredAt).Item2)
                    {
                        if (!AppRunning()) OpenApp();
                    }
                    // Profiles close only while the main app is not running. While it runs, its
                    // paywall shows the countdown instead.
                    if (running.Count > 0 && services.License.CloseCountdownRemaining(expiredAt) <= TimeSpan.Zero && !AppRunning())
                    {
                        Log.Write("preview checker: no license after the countdown, closing profiles");
                        // All profiles quit at once, and the loop resumes only after every quit
                        // has finished.
                        await Task.WhenAll(running.Select(CursorWindows.QuitForLicenseAsync));
                    }
                }
                await Task.Delay(Interval);
            }
            Log.Write("preview checker done");
        }

        // Is the main app running right now? It holds this Local\ mutex for its lifetime.
        private static bool AppRunning()
        {
            // Opening the mutex doesn't take ownership. Our handle is dropped straight away, so
            // the app's hold is unaffected.
            if (!Mutex.TryOpenExisting("Local\\SessionsProForCursor.SingleInstance", out var m)) return false;
            m.Dispose();
            return true;
        }

        // Restart the main app with no arguments. Its own startup decides whether to open the
        // picker or keep asking for a license.
        private static void OpenApp()
        {
            var exe = Environment.ProcessPath;
            if (exe is null) return;
            try
            {
                // Started without Flag, so the normal startup runs rather than another checker.
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
                Process.Start(psi)?.Dispose();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                Log.Write("preview checker: " + ex.Message);
            }
        }
    }
}
