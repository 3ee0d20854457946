using System.Diagnostics;
using SessionsPro.Core;
using Access = SessionsPro.Core.Access;
using LicenseVerifier = SessionsPro.Core.LicenseVerifier;

namespace SessionsPro.App;

/// <summary>
/// The app's view of the license: what it says right now (<see cref="Access"/>), the
/// state the window displays — buying, activating, paying — and the periodic chores the
/// license depends on (finishing a purchase, getting the token signed again before it
/// expires).
/// </summary>
internal sealed class LicenseController
{
    /// <summary>How long the close countdown is.</summary>
    public static readonly TimeSpan CloseCountdown = LicenseVerifier.CloseCountdownLength;

    /// <summary>How long, in total, a pending checkout may pause the close countdown.</summary>
    public static readonly TimeSpan CheckoutHoldLimit = TimeSpan.FromMinutes(30);

    /// <summary>How long, in total, the device list may pause the close countdown.</summary>
    public static readonly TimeSpan DeviceLimitHoldLimit = TimeSpan.FromMinutes(10);

    /// <summary>How often a running app checks whether its token is due for renewal.</summary>
    private static readonly TimeSpan RefreshCheckInterval = TimeSpan.FromHours(12);

    /// <summary>The least time between retries set off by returning to the app.</summary>
    private static readonly TimeSpan FocusRetryInterval = TimeSpan.FromSeconds(10);

    /// <summary>How long an unpaid checkout is waited for before it is given up.</summary>
    private static readonly TimeSpan PendingCheckoutLifetime = TimeSpan.FromHours(2);

    private readonly AppServices _s;
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    private string? _pendingRef;
    private DateTime _pendingSince;
    private readonly RetrySchedule _activationRetry = new(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(10));
    private readonly RetrySchedule _refreshRetry = new(TimeSpan.FromMinutes(15), TimeSpan.FromHours(12));
    private DateTime _lastClaimPoll = DateTime.MinValue;

    /// <summary>
    /// What the app believes the time is right now. The close countdown reads this, so a
    /// test can freeze the app's clock; everything else this class does —
    /// pending-checkout age, retry scheduling — keeps the real <c>DateTime.UtcNow</c>.
    /// </summary>
    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// The paid key, remembered so a run where the paid success page was missed still
    /// activates on the very next app start.
    /// </summary>
    private string? _paidKey;
    /// <summary>Whether the pending checkout's payment was confirmed by a claim.</summary>
    private bool _paymentConfirmed;
    private readonly PendingCheckout _checkout;
    private readonly PendingDevicePack _pendingPack;
    /// <summary>When the signed-in check last ran.</summary>
    private DateTime _lastSignInCheck = DateTime.MinValue;
    private bool _refreshing;
    private bool _claiming;
    /// <summary>Set when a device-pack retry came in while an activation was running.</summary>
    private bool _retryAfterCurrentAttempt;
    /// <summary>The close countdown, computed on every tick while the preview is over.</summary>
    private TimeSpan? _countdownRemaining;

    public Access Access { get; private set; } = new Access.NotStarted();

    /// <summary>Whether a license call is in progress.</summary>
    public bool Busy { get; private set; }
    public string? Message { get; private set; }

    /// <summary>
    /// The license this PC already holds, for the window to show — its last five
    /// characters, never the whole key.
    /// </summary>
    public string? LicenseKeyHint
    {
        get
        {
            var key = _s.License.Read()?.Key;
            if (key is null || key.Length <= HintLength) return null;
            return "…" + key[^HintLength..];
        }
    }
    private const int HintLength = 5;
    /// <summary>Which license the displayed device list belongs to.</summary>
    public string? DeviceLimitKey { get; private set; }
    /// <summary>How many computers the license being activated has room for, if known.</summary>
    public int? DeviceLimitMax { get; private set; }
    public IReadOnlyList<LicenseClient.Device> DeviceLimitDevices { get; private set; } =
        Array.Empty<LicenseClient.Device>();
    /// <summary>
    /// Set while an extra-computers pack is waiting to be spent: the buyer went to
    /// checkout and hasn't come back yet.
    /// </summary>
    public bool DevicePackPending { get; private set; }
    public bool WaitingForPayment => _pendingRef is not null;
    /// <summary>
    /// True while a paid key is in hand but couldn't activate: the page waits for the
    /// buyer with a button to try again.
    /// </summary>
    public bool PaidAwaitingActivation => _paidKey is not null;
    public LicenseClient.FailureKind? LastActivationFailure { get; private set; }

    /// <summary>The close countdown's remaining time, while the preview is over.</summary>
    public TimeSpan? CountdownRemaining => _countdownRemaining;
    /// <summary>True while the countdown is held rather than counting down.</summary>
    public bool CountdownPaused { get; private set; }

    public bool IsLicensed => Access is Access.Licensed;

    /// <summary>The preview is over and no license is active.</summary>
    public bool PreviewOver => Access is Access.Expired;

    public event Action? Changed;

    /// <summary>
    /// Fires when the preview has just ended, so the window can come forward and show the
    /// purchase options.
    /// </summary>
    public event Action? PaywallNeeded;

    /// <summary>Fires once, when a countdown that was seen running reaches zero.</summary>
    public event Action? CloseEverything;
    /// <summary>
    /// Fires once, when the countdown is found over without having been seen running.
    /// </summary>
    public event Action? CloseProfiles;

    /// <summary>
    /// Whether the close countdown has already fired this run: it goes off at most once.
    /// </summary>
    private bool _closedForExpiry;

    public LicenseController(AppServices services)
    {
        _s = services;
        _tick.Tick += (_, _) => Tick();
        _pendingPack = new PendingDevicePack(_s.StateDirectory);
        _checkout = new PendingCheckout(_s.StateDirectory);
        LoadPendingCheckout();

        // An extra-computers checkout left open by the last run is still waiting to be spent.
        var packKey = _pendingPack.Load();
        if (packKey is not null && _s.License.Access(_s.DeviceId) is not Access.Licensed)
        {
            DeviceLimitKey = packKey;
            DevicePackPending = true;
        }
    }

    /// <summary>
    /// Starts the periodic tick. Call once, after the window is up.
    /// </summary>
    public void Start()
    {
        Tick();
        _tick.Start();

        // Check again whenever someone comes back — having paid, for instance — instead
        // of waiting out the next tick.
        System.Windows.Application.Current.Activated += (_, _) => OnAppActivated();

        // Ask the server once for its recorded preview start.
        if (!IsLicensed && _s.License.EvaluationStart() is not null)
            _ = SyncEvaluationStartAsync();
    }

    private void UpdateCountdown()
    {
        var now = Clock();
        var elapsed = _lastCountdownTick is { } last ? now - last : TimeSpan.Zero;
        _lastCountdownTick = now;
        var measured = _s.License.MeasuringTime(now);

        // After a gap of more than five seconds while held, restate the deadline from the
        // held remainder, so the gap doesn't run the countdown down.
        if (elapsed > TimeSpan.FromSeconds(5) && CountdownPaused
            && _countdownRemaining is { } was && was > TimeSpan.Zero
            && measured is { } measuredAt)
            _s.License.SetCloseDeadline(measuredAt + was);

        // Time spent waiting on a checkout or on the device list counts towards the hold
        // limits, at most two seconds per tick.
        _holds ??= _s.License.ReadCloseHolds();
        // A checkout keeps counting against its hold until a claim has both produced a key and
        // confirmed payment; from then on the confirmed purchase holds the countdown by itself.
        var checkoutHolding = _paidKey is null || !_paymentConfirmed;
        // Busy counts as holding even with no checkout pending, so an activation or a device-list
        // call in flight pauses the countdown and is charged to the checkout limit.
        var deviceHolding = Busy || _pendingRef is not null && checkoutHolding;
        var dialogAsking = DevicePackPending || DeviceLimitDevices.Count > 0;
        // Capping each tick's share at two seconds means a suspended PC or a stalled dispatcher
        // can't burn a whole hold limit in one step; a 40-second gap adds only 2 seconds.
        var advance = elapsed > TimeSpan.Zero ? Math.Min(elapsed.TotalSeconds, 2.0) : 0.0;
        if (advance > 0 && (deviceHolding || dialogAsking))
        {
            _holds = _holds with
            {
                CheckoutSeconds = _holds.CheckoutSeconds + (deviceHolding ? advance : 0),
                DeviceLimitSeconds = _holds.DeviceLimitSeconds + (dialogAsking ? advance : 0),
            };
            _s.License.SaveCloseHolds(_holds);
        }
        // A confirmed purchase holds the countdown; so does a checkout or a device list
        // within its limit.
        var checkOutHeld = _paidKey is not null && _paymentConfirmed;
        // The && binds tighter than ||: a confirmed purchase holds with no limit, a checkout holds
        // while under 30 minutes (1800 s), a device list while under 10 minutes (600 s).
        var heldNow = checkOutHeld || (deviceHolding && _holds.CheckoutSeconds < CheckoutHoldLimit.TotalSeconds
            || dialogAsking && _holds.DeviceLimitSeconds < DeviceLimitHoldLimit.TotalSeconds);
        var remaining = _s.License.CloseCountdownRemaining(now);
        if (remaining > TimeSpan.Zero && heldNow)
        {
            // While held, the deadline moves with the clock so the remainder stays put.
            if (_sawCountdownRunning && _countdownRemaining is { } prior && prior > TimeSpan.Zero)
                remaining = prior;
            // The deadline is restated against the measuring time when there is one, so the stored
            // deadline and CloseCountdownRemaining agree on which clock they use.
            _s.License.SetCloseDeadline((measured ?? now) + remaining);
        }
        _countdownRemaining = remaining;
        CountdownPaused = heldNow && remaining > TimeSpan.Zero;

        if (remaining > TimeSpan.Zero)
        {
            _sawCountdownRunning = true;
            return;
        }
        // Without this flag every tick after zero would fire the close event again.
        if (_closedForExpiry)
            return; // It already did its part this run.
        _closedForExpiry = true;
        // A countdown seen running gets the full close; one already at zero when first read, such
        // as after a restart past the deadline, fires the narrower event.
        if (_sawCountdownRunning)
            CloseEverything?.Invoke();
        else
            CloseProfiles?.Invoke();
    }

    /// <summary>Whether profiles may be opened: always, except once the preview is over.</summary>
    public bool CanOpenProfiles => Access is not Access.Expired;

    /// <summary>Re-reads the license and runs whatever is due.</summary>
    private void Tick()
    {
        var earlier = Access;
        Access = _s.License.Access(_s.DeviceId);

        // The preview starts once a running profile is signed in.
        if (Access is Access.NotStarted)
            StartPreviewOnceSignedIn();

        if (Access is Access.Expired)
        {
            // Tell the window the moment the preview ends.
            if (earlier is not Access.Expired)
                PaywallNeeded?.Invoke();
            UpdateCountdown();
        }
        else
        {
            if (Access is Access.Licensed && earlier is not Access.Licensed)
            {
                _s.License.ClearCloseDeadline();
                // The stored deadline is cleared only on the change into Licensed, not on every
                // licensed tick.
                _holds = null; // One license's accounting; the next key starts its own.
            }
            // Outside an ended preview, the countdown state starts afresh.
            _countdownRemaining = null;
            CountdownPaused = false;
            _closedForExpiry = false;
            _sawCountdownRunning = false;
            _lastCountdownTick = null;
        }

        // The three-second gap limits claim polling to one server call every three seconds while a
        // checkout is pending.
        if (_pendingRef is not null && DateTime.UtcNow - _lastClaimPoll > TimeSpan.FromSeconds(3))
            _ = PollClaimAsync();

        if (!_refreshing && _refreshRetry.IsDue(DateTimeOffset.UtcNow))
            _ = RefreshTokenIfNeededAsync();

        Changed?.Invoke();
    }

    /// <summary>Runs when the app comes to the front.</summary>
    private void OnAppActivated()
    {
        RetryAfterDevicePack(fromFocus: true);

        // A retry that gave up waits until this PC is used again, so returning to the app
        // tries again. Throttled: returning to the app ten times a minute must not make
        // ten server calls a minute.
        if (DateTime.UtcNow - _lastFocusRetry < FocusRetryInterval)
            return;
        // The throttle stamp is set only when a reset actually happens, so returning to the app
        // with nothing to retry doesn't push back the next device-pack retry.
        if (_paidKey is not null && _activationRetry.Failures > 0)
        {
            _lastFocusRetry = DateTime.UtcNow;
            _activationRetry.Reset();
        }
        if (_refreshRetry.Failures > 0)
        {
            _lastFocusRetry = DateTime.UtcNow;
            _refreshRetry.Reset();
        }
    }

    /// <summary>When the focus retry last acted — what throttles it.</summary>
    private DateTime _lastFocusRetry = DateTime.MinValue;
    /// <summary>When the countdown last ticked, by <see cref="Clock"/>.</summary>
    private DateTimeOffset? _lastCountdownTick;

    /// <summary>
    /// The hold totals, kept in memory so each save writes the latest record.
    /// </summary>
    private LicenseState.CloseHolds? _holds;

    /// <summary>
    /// Opens checkout in the browser, or retries activation when the payment already
    /// went through.
    /// </summary>
    public void Buy()
    {
        // Clicking it again comes back to the same checkout rather than minting another,
        // so closing the browser tab and trying again doesn't start the clock over.
        if (_paidKey is not null)
        {
            // A paid key means the checkout is done; opening another would charge again, so this
            // retries activation immediately instead.
            Message = "Your payment went through. Activating this PC…";
            _activationRetry.Reset();
            _ = PollClaimAsync();
            Changed?.Invoke();
            return;
        }

        // A reference older than the two-hour lifetime is replaced rather than reused.
        var reusable = _pendingRef is not null && DateTime.UtcNow - _pendingSince < PendingCheckoutLifetime;
        var reference = reusable ? _pendingRef! : LicenseClient.NewCheckoutRef();

        Message = null;
        try
        {
            Process.Start(new ProcessStartInfo(_s.LicenseClient.BuyUrl(reference).ToString())
            {
                UseShellExecute = true
            });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log.Write("open checkout: " + ex.Message);
            Message = "Couldn’t open your browser for checkout. Please try again.";
            Changed?.Invoke();
            return;
        }

        // The reference is saved only after the browser opened; if opening fails, no pending
        // checkout is recorded.
        if (!reusable)
        {
            _pendingRef = reference;
            _pendingSince = DateTime.UtcNow;
            SavePendingCheckout();
        }
        Changed?.Invoke();
    }

    public void CancelWaiting()
    {
        ClearPendingCheckout();
        Changed?.Invoke();
    }

    /// <summary>
    /// Gives up on the pending checkout, both in memory and in the saved file.
    /// </summary>
    private void ClearPendingCheckout()
    {
        _pendingRef = null;
        _paidKey = null;
        _paymentConfirmed = false;
        _activationRetry.Reset();
        SavePendingCheckout();
    }

    /// <summary>Ask whether the pending checkout has been paid; activate if so.</summary>
    private async Task PollClaimAsync()
    {
        if (_claiming)
            return;
        _claiming = true;
        try { await PollClaimOnceAsync(); }
        finally { _claiming = false; }
    }

    private async Task PollClaimOnceAsync()
    {
        _lastClaimPoll = DateTime.UtcNow;
        var reference = _pendingRef;
        if (reference is null)
            return;
        // Only an unpaid checkout expires; once a key is in hand it is kept until it activates or
        // is refused.
        if (_paidKey is null && DateTime.UtcNow - _pendingSince > PendingCheckoutLifetime)
        {
            CancelWaiting();
            return;
        }
        // One activation at a time.
        if (Busy)
            return;
        // A device list is waiting on the buyer; don't stack a second failure banner.
        if (_paidKey is not null && DeviceLimitKey == _paidKey && DeviceLimitDevices.Count > 0)
            return;
        try
        {
            // A key in hand needs no claim at all.
            var key = _paidKey;
            if (key is null)
            {
                key = await _s.LicenseClient.ClaimAsync(reference);
                // The reference is compared again after the await because the buyer may have
                // cancelled or started another checkout meanwhile; a stale answer is dropped.
                if (key is null || _pendingRef != reference)
                    return;
                // The key is normalised the same way ActivateAsync does, so comparisons with
                // DeviceLimitKey match.
                _paidKey = key.Trim().ToUpperInvariant();
                _paymentConfirmed = true; // Only a confirmed claim carries a key.
                // Saved before activating, so if the app closes now the next start still has the
                // key.
                SavePendingCheckout(); // Survive a missed success page: the next start remembers.
                key = _paidKey;
            }

            // A failing activation is retried on its own schedule, not on every poll.
            if (!_activationRetry.IsDue(DateTimeOffset.UtcNow) || Busy)
                return;

            await ActivateAsync(key);
            // The checkout may have been cleared during the activation, in which case the failure
            // no longer belongs to it.
            if (IsLicensed || _pendingRef != reference)
                return;

            switch (LastActivationFailure)
            {
                case LicenseClient.FailureKind.Refused or LicenseClient.FailureKind.InvalidInput:
                    // The key was refused; an automatic retry won't change that.
                    Log.Write("paid key refused: " + LastActivationFailure);
                    ClearPendingCheckout();
                    break;
                case LicenseClient.FailureKind.DeviceLimit:
                    // The device list waits on the buyer.
                    break;
                default:
                    // Failed returns the next wait, which backs off within the schedule's
                    // 30-second to 10-minute range.
                    var wait = _activationRetry.Failed(DateTimeOffset.UtcNow);
                    Log.Write($"paid activation failed ({LastActivationFailure}); retrying in {wait.TotalSeconds:0} s");
                    Message = "Your payment went through, but this PC couldn’t be activated yet. "
                        + "It will keep trying; you can also paste the key from your email.";
                    break;
            }
            Changed?.Invoke();
        }
        catch (LicenseClient.Failure)
        {
            // Server errors are ignored; the claim is retried later.
        }
    }

    public async Task<bool> ActivateAsync(string key)
    {
        key = key.Trim().ToUpperInvariant();
        // An empty key, or a call while another activation runs, returns false without touching
        // any state.
        if (key.Length == 0 || Busy)
            return false;
        // A different key gives up on the extra-computers pack waiting for the old one.
        if (key != DeviceLimitKey && DevicePackPending)
        {
            DevicePackPending = false;
            _pendingPack.Clear();
        }
        Busy = true;
        Message = null;
        LastActivationFailure = null;
        // While a device pack is pending the old device list stays up, so the dialog doesn't
        // flicker empty during the retry.
        if (!DevicePackPending)
            DeviceLimitDevices = Array.Empty<LicenseClient.Device>();
        Changed?.Invoke();
        try
        {
            var activation = await _s.LicenseClient.ActivateAsync(key, _s.DeviceId, Environment.MachineName, _s.AppVersion);
            // A token that doesn't verify for this device is never written to disk.
            if (LicenseVerifier.Verify(activation.Token, _s.DeviceId) is null)
            {
                Message = "The license server returned a license this PC couldn’t verify. Please contact support.";
                return false;
            }
            _s.License.Write(new LicenseState.Stored(key, activation.Token));
            ClearDeviceLimit();
            if (_pendingRef is not null || _paidKey is not null)
                ClearPendingCheckout();
            _refreshRetry.NotBefore(DateTimeOffset.UtcNow + RefreshCheckInterval);
            Message = "License activated. Thank you!";
            Log.Write("license activated");
            return true;
        }
        catch (LicenseClient.Failure ex) when (ex.Kind == LicenseClient.FailureKind.DeviceLimit)
        {
            LastActivationFailure = ex.Kind;
            DeviceLimitDevices = ex.Devices;
            DeviceLimitKey = key;
            DeviceLimitMax = ex.MaxDevices;
            // While a pack is pending, a device-limit refusal is expected until the purchase
            // lands, so no message is shown.
            Message = DevicePackPending ? null : ex.Message;
            return false;
        }
        catch (LicenseClient.Failure ex)
        {
            LastActivationFailure = ex.Kind;
            Message = ex.Message;
            return false;
        }
        finally
        {
            Busy = false;
            // Tick runs after every attempt so Access and the countdown reflect the outcome before
            // the next repaint.
            Tick();
            // A device-pack retry that arrived during this attempt runs now, once Busy is clear.
            if (_retryAfterCurrentAttempt)
            {
                _retryAfterCurrentAttempt = false;
                RetryAfterDevicePack();
            }
        }
    }

    /// <summary>Opens checkout for extra computers on the license in the device list.</summary>
    public async Task BuyDevicePackAsync()
    {
        var key = DeviceLimitKey;
        if (key is null || Busy)
            return;
        Busy = true;
        Message = null;
        Changed?.Invoke();
        try
        {
            var checkout = await _s.LicenseClient.DevicePackCheckoutAsync(key);
            // Set before opening the browser so the focus that comes back from the browser
            // triggers a retry.
            DevicePackPending = true;
            Log.Write("extra computers checkout opened");
            Process.Start(new ProcessStartInfo(checkout.Url.AbsoluteUri) { UseShellExecute = true });
            // Saved only after the browser opened, so a failed open leaves nothing to resume on
            // the next start.
            _pendingPack.Save(key);
        }
        catch (LicenseClient.Failure ex)
        {
            Message = ex.Message;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log.Write("open checkout: " + ex.Message);
            DevicePackPending = false;
            Message = "Couldn’t open your browser for checkout. Please try again.";
        }
        finally
        {
            Busy = false;
            Tick();
        }
    }

    /// <summary>
    /// Tries the license again once an extra-computers pack may have been bought.
    /// </summary>
    public void RetryAfterDevicePack(bool fromFocus = false)
    {
        if (!DevicePackPending || DeviceLimitKey is not { } key)
            return;
        if (IsLicensed)
        {
            ClearDeviceLimit();
            Changed?.Invoke();
            return;
        }
        // Returning to the app retries at most every few seconds, and never over a running attempt.
        if (fromFocus && (Busy || DateTime.UtcNow - _lastFocusRetry < FocusRetryInterval))
            return;
        _lastFocusRetry = DateTime.UtcNow;
        if (Busy)
        {
            _retryAfterCurrentAttempt = true;
            return;
        }
        _ = ActivateAsync(key);
    }

    public void CancelDeviceLimit()
    {
        // Cancelling the device list for the just-paid key also abandons that checkout, otherwise
        // polling would keep retrying it.
        if (_paidKey is not null && DeviceLimitKey == _paidKey)
            ClearPendingCheckout();
        ClearDeviceLimit();
        Message = null;
        Changed?.Invoke();
    }

    private void ClearDeviceLimit()
    {
        DeviceLimitDevices = Array.Empty<LicenseClient.Device>();
        DeviceLimitKey = null;
        DeviceLimitMax = null;
        DevicePackPending = false;
        _retryAfterCurrentAttempt = false;
        _pendingPack.Clear();
    }

    /// <summary>Frees a place by deactivating another computer, then activates this one.</summary>
    public async Task DeactivateOtherAndActivateAsync(LicenseClient.Device device)
    {
        var key = DeviceLimitKey;
        if (key is null)
            return;
        Busy = true;
        Changed?.Invoke();
        try
        {
            await _s.LicenseClient.DeactivateAsync(key, device.DeviceId);
        }
        catch (LicenseClient.Failure ex)
        {
            Message = ex.Message;
            // Busy is cleared before activating because ActivateAsync refuses to run while Busy is
            // set.
            Busy = false;
            Changed?.Invoke();
            return;
        }
        Busy = false;
        await ActivateAsync(key);
    }

    /// <summary>Releases this PC's place on the license.</summary>
    public async Task<bool> DeactivateThisPcAsync()
    {
        var stored = _s.License.Read();
        // With no stored license there is nothing to release, which counts as success.
        if (stored is null)
            return true;
        Busy = true;
        Changed?.Invoke();
        try
        {
            await _s.LicenseClient.DeactivateAsync(stored.Key, _s.DeviceId);
            // The local license is removed only after the server has released the place, so a
            // failed call leaves this PC licensed.
            _s.License.Remove();
            Message = "This PC is deactivated. You can now use the license on another computer.";
            return true;
        }
        catch (LicenseClient.Failure ex)
        {
            Message = ex.Message;
            return false;
        }
        finally
        {
            Busy = false;
            Tick();
        }
    }

    // ---------- the pending checkout, across restarts ----------

    private void LoadPendingCheckout()
    {
        var state = _checkout.Load();
        if (state is null)
            return;
        _pendingRef = state.Reference;
        // The saved time is brought back to a UTC DateTime, so ages measured against
        // DateTime.UtcNow stay correct.
        _pendingSince = state.Since.UtcDateTime;
        _paidKey = state.PaidKey;
    }

    private void SavePendingCheckout()
    {
        // With no pending reference, null is saved, which clears the record.
        var state = _pendingRef is null ? null : new PendingCheckout.State(
            _pendingRef,
            new DateTimeOffset(DateTime.SpecifyKind(_pendingSince, DateTimeKind.Utc)),
            _paidKey);
        if (!_checkout.Save(state))
            Log.Write("couldn't save the pending checkout");
    }

    private void StartPreviewOnceSignedIn()
    {
        // Check at most every three seconds.
        if (DateTime.UtcNow - _lastSignInCheck < TimeSpan.FromSeconds(3)) return;
        _lastSignInCheck = DateTime.UtcNow;

        // Only a profile that is both running and signed in starts the preview; a stored profile
        // that is merely signed in doesn't.
        var signedIn = _s.Store.Load().FirstOrDefault(p =>
            CursorWindows.IsRunning(p) && CursorSignIn.IsSignedIn(LaunchEnvironment.UserDataOf(p)));
        if (signedIn is null) return;

        Log.Write($"preview started: \"{signedIn.Name}\" is signed in");
        _s.License.StartEvaluationIfNeeded();
        Access = _s.License.Access(_s.DeviceId);
        _ = SyncEvaluationStartAsync();
    }

    /// <summary>Whether the countdown was seen running this run.</summary>
    private bool _sawCountdownRunning;

    /// <summary>Renews the token with the server when it is due.</summary>
    private async Task RefreshTokenIfNeededAsync()
    {
        if (_refreshing)
            return;
        _refreshing = true;
        try
        {
            var now = DateTimeOffset.UtcNow;
            var stored = _s.License.Read();
            if (stored is not null)
            {
                var payload = LicenseVerifier.VerifyIgnoringExpiry(stored.Token, _s.DeviceId);
                // The token is checked ignoring expiry, so an expired but still genuine token can
                // still be renewed.
                if (payload is not null && LicenseVerifier.NeedsRefresh(payload, now))
                    ; // fall through and ask the server this once.
                else
                {
                    _refreshRetry.NotBefore(now + RefreshCheckInterval);
                    return; // Still valid and not due
                }
            }
            else
            {
                _refreshRetry.NotBefore(now + RefreshCheckInterval);
                return;
            }
            try
            {
                var fresh = await _s.LicenseClient.ValidateAsync(stored.Token);
                // ReplaceIfUnchanged writes the new token only if the stored license is still the
                // one read before the await.
                if (LicenseVerifier.Verify(fresh, _s.DeviceId) is not null
                    && !_s.License.ReplaceIfUnchanged(stored, stored with { Token = fresh }))
                    // A newer paid key landed while this renewal was out; the fresh token was
                    // minted for the old one and is ignored like a stale answer.
                    Log.Write("license changed during renewal; kept the newer one");
                _refreshRetry.NotBefore(DateTimeOffset.UtcNow + RefreshCheckInterval);
            }
            catch (LicenseClient.Failure ex) when (ex.InvalidatesLicense)
            {
                // The refused license goes, unless a newer one replaced it meanwhile.
                if (_s.License.ReplaceIfUnchanged(stored, null))
                    Message = ex.Message;
                else
                    Log.Write("license changed during renewal; the old one's refusal was ignored");
                _refreshRetry.NotBefore(DateTimeOffset.UtcNow + RefreshCheckInterval);
            }
            catch (LicenseClient.Failure ex)
            {
                // Only transient failures back off; a refusal that invalidates the license waits
                // the full check interval instead.
                var wait = _refreshRetry.Failed(DateTimeOffset.UtcNow);
                Log.Write($"license renewal failed ({ex.Kind}); retrying in {wait.TotalMinutes:0} min");
            }
        }
        finally { _refreshing = false; }
        Tick(); // Re-evaluate access with the renewed token before any repaint.
    }

    /// <summary>
    /// Learn the server-recorded preview start and, when earlier, start the clock here.
    /// </summary>
    private async Task SyncEvaluationStartAsync()
    {
        try
        {
            var (start, serverNow) = await _s.LicenseClient.EvaluationAsync(_s.DeviceId);
            // Only an earlier server start is adopted, so syncing can shorten the preview but
            // never extend it.
            _s.License.AdoptEarlierEvaluationStart(start);
            if (serverNow is { } stamped)
                _s.License.NoteServerTime(stamped);
        }
        catch (Exception)
        {
            // Offline or unreachable — keep the local start.
        }
    }

}
