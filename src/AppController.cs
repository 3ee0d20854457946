/*
 * Builds the launcher, title tracker, license and update controllers around one shared
 * AppServices. Start then wires their events to the tray icon, the paywall and the profile-closing
 * paths before it handles the launch arguments. Later launches reach HandleArguments the same way,
 * with fromSecondLaunch set to true. The main window and the paywall are each kept as one reused
 * instance, and the field is cleared when that window closes. Opening a profile, quitting all
 * profiles and NotifyProfilesChanged raise ProfilesChanged so that listeners can refresh.
 */
using System.Windows;
using SessionsPro.Core;

namespace SessionsPro.App;

/// Owns the tray icon, the windows that belong to it, and the services every
/// window needs (profile store, launcher, title tracker, license, updater).
sealed class AppController : IDisposable
{
    public event Action? ProfilesChanged;

    public AppServices Services { get; } = new();
    public ProfileLauncher Launcher { get; }
    public WindowTitler Titler { get; }
    public LicenseController License { get; }
    public UpdateController Updates { get; }

    TrayIcon? _tray;
    MainWindow? _main;
    PaywallWindow? _paywall;

    public AppController()
    {
        Launcher = new ProfileLauncher(Services);
        Titler = new WindowTitler(Services);
        License = new LicenseController(Services);
        Updates = new UpdateController(this, Services);
    }

    /// The profile the title tracker sees in the foreground, if any.
    public Profile? ForegroundProfile => Titler.Foreground;

    public void Start(string[] args)
    {
        // Arguments containing "key=" in any case are left out of the log, so a key carried by an
        // activation link is not written there.
        Log.Write($"start {Services.AppVersion} args=[{string.Join(" ", args.Where(arg => !arg.Contains("key=", StringComparison.OrdinalIgnoreCase)))}]");
        _tray = new TrayIcon(this);
        Titler.ForegroundProfileChanged += p => _tray?.ShowActive(p);
        License.PaywallNeeded += () => { Log.Write("preview over: paywall"); ShowPaywall(); };
        // If closing the profiles fails, the failure is logged and the app still quits.
        License.CloseEverything += async () =>           // the countdown reached its end
        {
            Log.Write("no license after countdown: closing profiles");
            try { await QuitAllProfilesAsync(); } catch (Exception ex) { Log.Write("closing profiles: " + ex.Message); }
            Quit();
        };
        // Unlike CloseEverything, this closes running profiles but leaves the app itself running.
        License.CloseProfiles += async () =>
        {
            Log.Write("preview over before this run: closing any running profile");
            try { await QuitAllProfilesAsync(); } catch (Exception ex) { Log.Write("closing profiles: " + ex.Message); }
        };
        // The handlers above are attached before the services start, so an event raised during
        // start already reaches them.
        Titler.Start();
        License.Start();
        PreviewWatcher.Start(Services);
        Updates.Start();
        HandleArguments(args, fromSecondLaunch: false);
    }

    /// `--show`, `--background`, or a `cursorsessions:` activation.
    public void HandleArguments(string[] args, bool fromSecondLaunch)
    {
        // A cursorsessions: link takes precedence over every other argument. Its handler is not
        // awaited and catches its own exceptions.
        var link = args.FirstOrDefault(
            a => a.StartsWith("cursorsessions:", StringComparison.OrdinalIgnoreCase));
        if (link is not null)
        {
            _ = HandleActivationLinkAsync(link);
            return;
        }
        // Background start (Windows startup): stay in the tray.
        if (args.Contains("--background") && !fromSecondLaunch)
            return;
        // A forwarded --background still shows the window, because the user just launched the app
        // again.
        ShowMainWindow();
    }

    // ---- Opening and closing profiles -----------------------------------

    /// Launches the profile; the caller does not wait for Cursor.
    public void OpenProfile(Profile profile)
    {
        // The license is checked before anything launches; without it, the paywall appears
        // instead.
        if (!License.CanOpenProfiles)
        {
            ShowPaywall();
            return;
        }
        try
        {
            Launcher.Open(profile);
            PreviewWatcher.Start(Services);
            // Retitle once Cursor's windows are up.
            _ = Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(_ =>
                Application.Current.Dispatcher.Invoke(Titler.RetitleAll));
        }
        catch (Exception ex)
        {
            Log.Write("open failed: " + ex.Message);
            MessageBox.Show(ex.Message, "Sessions Pro for Cursor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Raised even when the launch failed, so the list reflects the actual state either way.
        ProfilesChanged?.Invoke();
    }

    public void OpenAll()
    {
        // Each profile passes through the license check in OpenProfile; when unlicensed, repeated
        // ShowPaywall calls reuse one window.
        foreach (var profile in Services.Store.Load())
            OpenProfile(profile);
    }

    public async Task QuitAllProfilesAsync()
    {
        // All stored profiles are closed concurrently with force. A profile with no running Cursor
        // resolves to true at once.
        await Task.WhenAll(Services.Store.Load().Select(CursorWindows.QuitForLicenseAsync));
        ProfilesChanged?.Invoke();
    }

    public void NotifyProfilesChanged()
    {
        Titler.RetitleAll();
        ProfilesChanged?.Invoke();
    }

    // ---- Windows --------------------------------------------------------

    public void ShowMainWindow(bool newProfile = false)
    {
        if (_main is null)
        {
            _main = new MainWindow(this);
            // Clearing the field on close makes the next call build a fresh window instead of
            // reusing a closed one.
            _main.Closed += (_, _) => _main = null;
        }
        _main.Show();
        // A minimized window is restored before Activate, or it would stay on the taskbar.
        if (_main.WindowState == WindowState.Minimized)
            _main.WindowState = WindowState.Normal;
        _main.Activate();
        if (newProfile)
            _main.StartNewProfile();
    }

    public void ShowPaywall()
    {
        // A licensed user is never shown the paywall.
        if (License.IsLicensed) return;
        if (_paywall is null)
        {
            _paywall = new PaywallWindow(this);
            _paywall.Closed += (_, _) => _paywall = null;
        }
        _paywall.Show();
        _paywall.Activate();
    }
    async Task HandleActivationLinkAsync(string link)
    {
        try
        {
            switch (ActivationLink.Parse(link))
            {
                case ActivationLink.ComputersAdded:
                    License.RetryAfterDevicePack();
                    // Which window appears depends on the license state after the retry call
                    // returns.
                    if (License.IsLicensed) ShowMainWindow(); else ShowPaywall();
                    break;
                case ActivationLink.Activate a:
                    // The main window appears first. The paywall follows only when activation
                    // fails and no license exists.
                    ShowMainWindow();
                    if (!await License.ActivateAsync(a.Key) && !License.IsLicensed)
                        ShowPaywall();
                    break;
                default:
                    Log.Write("activation link not understood; showing the app");
                    ShowMainWindow();
                    break;
            }
        }
        catch (Exception ex) { Log.Write("activation link failed: " + ex.Message); }
    }

    public async Task QuitFromTrayAsync()
    {
        // During the preview countdown a close was on its way anyway; quitting
        // should not leave a profile running that is about to be shut.
        if (License.PreviewOver && !License.IsLicensed)
        {
            Log.Write("quit during the preview's close countdown: closing profiles");
            try { await QuitAllProfilesAsync(); } catch (Exception ex) { Log.Write("closing profiles: " + ex.Message); }
        }
        Quit();
    }

    public void Quit()
    {
        Log.Write("quit");
        // Shutdown leads to App.OnExit, which disposes this controller and the mutex.
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        // Disposing leaves running Cursor profiles open; only the tray and the title tracker are
        // released.
        _tray?.Dispose();
        Titler.Dispose();
    }
}
