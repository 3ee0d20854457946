using System.Text;
using System.Windows.Threading;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace SessionsPro.App;

/// <summary>
/// Keeps the installed package up to date: checks at start and then every 12 hours, and once
/// an update is there, installs it through the package's App Installer file as soon as no
/// profile is running. Installing ends the app so Windows can update it.
/// </summary>
sealed class UpdateController
{
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(12);

    readonly AppController _app;
    readonly AppServices _services;
    readonly DispatcherTimer _timer = new() { Interval = CheckInterval };
    bool _available;
    bool _installing;
    bool _toldWaiting;

    public UpdateController(AppController app, AppServices services)
    {
        _app = app;
        _services = services;
        _timer.Tick += (_, _) => _ = CheckAsync();
        _app.ProfilesChanged += InstallWhenIdle;
    }

    public void Start()
    {
        if (!Packaged())
        {
            Log.Write("updates: not running from a package; no update checks");
            return;
        }
        _ = CheckAsync();
        _timer.Start();
    }

    async Task CheckAsync()
    {
        if (_available) { InstallWhenIdle(); return; }
        try
        {
            var result = await Package.Current.CheckUpdateAvailabilityAsync();
            Log.Write($"updates: {result.Availability}"
                + (result.ExtendedError is { } error ? " (" + error.Message + ")" : ""));
            _available = result.Availability is PackageUpdateAvailability.Available or PackageUpdateAvailability.Required;
        }
        catch (Exception ex)
        {
            Log.Write("updates: check failed: " + ex.Message);
        }
        InstallWhenIdle();
    }

    /// <summary>Installs a found update unless a profile is running; ProfilesChanged asks again.</summary>
    void InstallWhenIdle()
    {
        if (!_available || _installing) return;
        if (_services.Store.Load().Any(CursorWindows.IsRunning))
        {
            if (!_toldWaiting) Log.Write("updates: an update waits until no profile is running");
            _toldWaiting = true;
            return;
        }
        _installing = true;
        _ = InstallAsync();
    }

    async Task InstallAsync()
    {
        try
        {
            if (Package.Current.GetAppInstallerInfo()?.Uri is not { } appInstaller)
            {
                Log.Write("updates: the package has no App Installer file; Windows updates it");
                return;
            }
            Log.Write("updates: installing from " + appInstaller);
            var manager = new PackageManager();
            var result = await manager.AddPackageByAppInstallerFileAsync(appInstaller,
                AddPackageByAppInstallerOptions.ForceTargetAppShutdown, manager.GetDefaultPackageVolume());
            Log.Write("updates: install finished: " + (result.ExtendedErrorCode?.Message ?? "ok"));
        }
        catch (Exception ex)
        {
            Log.Write("updates: install failed: " + ex.Message);
            // Tried again at the next check.
            _available = false;
        }
        finally
        {
            _installing = false;
        }
    }

    /// <summary>Whether this process has package identity.</summary>
    static bool Packaged()
    {
        var length = 0;
        // Asked with no room, a packaged process learns the size the name needs; without
        // package identity the call fails and the length stays 0.
        Native.GetCurrentPackageFullName(ref length, new StringBuilder(0));
        return length > 0 && Native.GetCurrentPackageFullName(ref length, new StringBuilder(length)) == 0;
    }
}
