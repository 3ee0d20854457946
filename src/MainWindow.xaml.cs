/*
 * Main window of the profile manager. It reloads the saved profile list from the store on every
 * refresh and rebuilds the list rows only when their visible content changes. Depending on the
 * current mode, it shows one of four panels: welcome, profile details, new profile, or settings.
 * Refreshes come from a two-second timer, from the app's profiles-changed event, and after each
 * user action. Profile edits follow one pattern: load the whole list, change it, save it, then
 * notify the app so that every listener refreshes. License state is drawn separately whenever the
 * license raises its change event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SessionsPro.Core;

namespace SessionsPro.App;

public partial class MainWindow : Window
{
    private readonly AppController _app;
    /// <summary>
    /// In Auto, the window shows the welcome panel when there are no profiles and the detail panel
    /// otherwise. New and Settings each show their own panel.
    /// </summary>
    private Mode _mode = Mode.Auto;
    /// <summary>
    /// This is kept across refreshes. Refresh replaces it with the first profile's id when it is
    /// null or no longer matches a stored profile.
    /// </summary>
    private Guid? _selectedId;
    /// <summary>
    /// SetBanner sets this and the banner button invokes it. It is null when the banner has no
    /// button.
    /// </summary>
    private Action? _bannerAction;
    /// <summary>
    /// Each tick runs a full Refresh, so running state and status text for each profile are
    /// re-queried every two seconds.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refresh =
        new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Refresh sets SelectedItem, which raises SelectionChanged. The handler checks this flag and
    /// returns, so it cannot start a second refresh in the middle of the first.
    /// </summary>
    private bool _refreshing;           // no re-entrancy from selection changes
    private string? _listSignature;      // rebuild rows only when this changes
    private string? _swatchesFor;        // rebuild the swatches only when the profile changes

    /// <summary>
    /// StartNewProfile replaces this with NextColor, and swatch clicks replace it after that.
    /// </summary>
    private ProfileColor _newColor = ProfileColor.Purple;

    /// <summary>
    /// Closed removes the handlers and stops the timer, so app events no longer reach a closed
    /// window. The timer starts only after the first Loaded refresh.
    /// </summary>
    internal MainWindow(AppController app)
    {
        _app = app;
        InitializeComponent();
        _app.ProfilesChanged += Refresh;
        _app.License.Changed += RefreshLicense;
        _refresh.Tick += (_, _) => Refresh();
        Loaded += (_, _) => { Refresh(); RefreshLicense(); _refresh.Start(); };
        Closed += (_, _) =>
        {
            _refresh.Stop();
            _app.ProfilesChanged -= Refresh;
            _app.License.Changed -= RefreshLicense;
        };
    }

    /// <summary>
    /// Every access loads a fresh list from the store. Changes to a returned list persist only
    /// after that same list is passed to SaveProfiles.
    /// </summary>
    private List<Profile> Profiles => _app.Services.Store.Load();
    /// <summary>
    /// This also reloads the store, so each use of Selected reads the current saved data.
    /// </summary>
    private Profile? Selected => Profiles.FirstOrDefault(p => p.Id == _selectedId);

    /// <summary>
    /// Switches to New mode and prefills a free name and an unused color. The swatch handler calls
    /// StartNewProfileColors, which rebuilds the swatches so the black ring follows the pick.
    /// </summary>
    public void StartNewProfile()
    {
        _mode = Mode.New;
        NewName.Text = SuggestName();
        _newColor = NextColor();
        BuildSwatches(NewSwatches, _newColor, color => { _newColor = color; StartNewProfileColors(); });
        // The import choice only appears when there's something worth importing.
        NewStartChoice.Visibility = NormalCursorHasData() ? Visibility.Visible : Visibility.Collapsed;
        // Each new-profile form starts on the empty choice, even when import is offered.
        NewStartEmpty.IsChecked = true;
        NewStatus.Text = "";
        Refresh();
        NewName.Focus();
        NewName.SelectAll();
    }

    /// True when the currently installed stable Cursor has anything in it worth copying.
    private bool NormalCursorHasData()
    {
        var cursor = _app.Services.Cursor;
        // Without an installed Cursor, there is nothing to import, so this returns false.
        return cursor is not null && CursorImporter.HasImportableData(cursor.DefaultUserData, cursor.DefaultExtensions);
    }

    /// <summary>
    /// Rebuilds the swatches with the same handler, so every click stores the color and redraws the
    /// selection ring again.
    /// </summary>
    private void StartNewProfileColors() =>
        BuildSwatches(NewSwatches, _newColor, c => { _newColor = c; StartNewProfileColors(); });

    private void Refresh()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            // One load per pass, so the rows, selection and panel choice all see the same list.
            var profiles = Profiles;
            var rows = profiles.Select(p =>
            {
                var running = CursorWindows.IsRunning(p);
                return new Row(p, ProfileIcons.BadgeImage(p, 60), p.DisplayName,
                    CursorWindows.StatusText(p),
                    running ? Visibility.Visible : Visibility.Collapsed);
            }).ToList();

            // For each row, joins the id, name, color, Letter and subtitle with ":", and joins the
            // rows with "|". A change to any of these, or to the row order, produces a different
            // string. If nothing changed, the existing rows are kept and the list is not reset.
            var signature = string.Join("|", rows.Select(r =>
                $"{r.Profile.Id}:{r.Name}:{r.Profile.Color}:{r.Profile.Letter}:{r.Subtitle}"));
            // _listSignature starts as null and a joined string is never null, so the first pass
            // always assigns ItemsSource. The cast below relies on this.
            if (signature != _listSignature)
            {
                _listSignature = signature;
                ProfilesList.ItemsSource = rows;
            }

            // An empty list leaves this null, and then no row matches.
            if (_selectedId is null || profiles.All(p => p.Id != _selectedId))
                _selectedId = profiles.FirstOrDefault()?.Id;
            var row = ((IEnumerable<Row>)ProfilesList.ItemsSource!).FirstOrDefault(r => r.Profile.Id == _selectedId);
            // Assigning only on a difference avoids an extra SelectionChanged for every timer
            // tick.
            if (!Equals(ProfilesList.SelectedItem, row)) ProfilesList.SelectedItem = row;

            WelcomePanel.Visibility = _mode == Mode.Auto && profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Only worth offering when there's a normal Cursor to copy from.
            if (WelcomePanel.Visibility == Visibility.Visible)
                MoveCard.Visibility = NormalCursorHasData() ? Visibility.Visible : Visibility.Collapsed;
            DetailPanel.Visibility = _mode == Mode.Auto && profiles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            NewPanel.Visibility = _mode == Mode.New ? Visibility.Visible : Visibility.Collapsed;
            SettingsPanel.Visibility = _mode == Mode.Settings ? Visibility.Visible : Visibility.Collapsed;

            // Details are filled only when shown, which also skips the store reload when the panel
            // is hidden.
            if (DetailPanel.Visibility == Visibility.Visible) ShowDetail();

            RefreshBanner();
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Fills the detail panel for the selected profile. If the selection no longer exists in the
    /// store, nothing is filled.
    /// </summary>
    private void ShowDetail()
    {
        if (Selected is not { } p) return;
        var running = CursorWindows.IsRunning(p);
        DetailBadge.Source = ProfileIcons.BadgeImage(p, 112);
        DetailName.Text = p.DisplayName;
        DetailStatus.Text = CursorWindows.StatusText(p);
        // Example: with two profiles running and this one having a window, the button reads
        // "Switch to". If only this profile is running, it reads "Open".
        OpenButton.Content = running && CursorWindows.HasWindow(p) && Profiles.Count(CursorWindows.IsRunning) > 1
            ? "Switch to" : "Open";
        QuitProfileButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        // Don't fight the user while they're typing in the name box.
        if (!NameBox.IsKeyboardFocusWithin) NameBox.Text = p.DisplayName;
        // Rebuilding the swatches raises selection events; only do it when the profile changes.
        if (_swatchesFor != $"{p.Id}:{p.Color}")
        {
            _swatchesFor = $"{p.Id}:{p.Color}";
            // A swatch click saves through Update. The resulting refresh sees a new id and color
            // key here, so the swatches are rebuilt once with the new ring.
            BuildSwatches(ColorSwatches, p.Color, color => Update(p.Id, x => x.Color = color));
        }
        DataPath.Text = p.DataDirectory;
    }

    /// <summary>
    /// The banner has a fixed priority: a missing Cursor install comes first, then a pending store
    /// notice. If neither applies, the banner is hidden.
    /// </summary>
    private void RefreshBanner()
    {
        if (_app.Services.Cursor is null)
        {
            SetBanner("Cursor isn’t installed",
                "Sessions Pro for Cursor runs your accounts in the Cursor app. Once Cursor is installed on this PC, they open from here.", null, null);
            return;
        }
        if (_app.Services.Store.Notice is { } notice)
        {
            // The title depends on whether the notice text contains "restored". OK dismisses the
            // notice and re-evaluates, which hides the banner if nothing else applies.
            SetBanner(notice.Contains("restored") ? "Your profile list was restored" : "Your profile list couldn’t be read",
                notice, "OK", () => { _app.Services.Store.DismissNotice(); RefreshBanner(); });
            return;
        }
        Banner.Visibility = Visibility.Collapsed;
    }

    private void SetBanner(string title, string text, string? button, Action? action)
    {
        BannerTitle.Text = title;
        BannerText.Text = text;
        BannerButton.Content = button;
        // A null button label hides the button, so its stored action is never invoked.
        BannerButton.Visibility = button is null ? Visibility.Collapsed : Visibility.Visible;
        _bannerAction = action;
        Banner.Visibility = Visibility.Visible;
    }

    // MARK: License

    private void RefreshLicense()
    {
        var lic = _app.License;
        // The default branch covers every access state not matched above.
        switch (lic.Access)
        {
            case Access.Licensed l:
                LicenseTitle.Text = "Licensed";
                // Prefers the license's own key hint. Otherwise it shows "…" followed by the
                // payload's hint.
                LicenseDetail.Text = "Key " + (lic.LicenseKeyHint ?? "…" + l.Payload.Hint);
                SettingsLicenseStatus.Text = "Licensed (key " + (lic.LicenseKeyHint ?? "…" + l.Payload.Hint) + "). Thank you!";
                break;
            case Access.Evaluating ev:
                LicenseTitle.Text = "Preview";
                // Whole minutes come from TotalMinutes, so hours fold into minutes. For example, 1
                // h 2 min 3 s shows as "62:03 left".
                LicenseDetail.Text = $"{(int)ev.Remaining.TotalMinutes}:{ev.Remaining.Seconds:00} left · $15 one-time";
                SettingsLicenseStatus.Text = "Preview in progress.";
                break;
            case Access.Expired:
                LicenseTitle.Text = "Preview ended";
                LicenseDetail.Text = "Buy a license to keep using it";
                SettingsLicenseStatus.Text = "Your preview has ended.";
                break;
            default:
                LicenseTitle.Text = "Free preview";
                LicenseDetail.Text = "1 hour, starts once you sign in";
                SettingsLicenseStatus.Text = "Not licensed yet. Your 1-hour preview starts once a profile is signed in to Cursor.";
                break;
        }

        bool licensed = lic.IsLicensed;
        KeyEntry.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        BuyButton.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        DeactivateButton.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        // This stays disabled while a license request is in progress.
        ActivateButton.IsEnabled = !lic.Busy;
        BuyButton.Content = lic.WaitingForPayment ? "Reopen checkout" : "Buy for $15";
        // Priority order: waiting for payment, then a pending device pack, then the license's own
        // message, then blank.
        LicenseMessage.Text = lic.WaitingForPayment
            ? "Waiting for your payment… finish checkout in your browser."
            : lic.DevicePackPending
                ? "Finish paying for the extra computers in your browser. This PC activates on its own when you come back."
                : lic.Message ?? "";
    }

    // MARK: Profile actions

    private void Update(Guid id, Action<Profile> change)
    {
        // Applies one change to a freshly loaded list. An unknown id is ignored. If the save
        // fails, listeners are not notified, so the window keeps showing the stored data.
        var all = Profiles;
        var profile = all.FirstOrDefault(x => x.Id == id);
        if (profile is null) return;
        change(profile);
        if (!SaveProfiles(all)) return;
        _app.NotifyProfilesChanged();
    }

    private bool SaveProfiles(List<Profile> all)
    {
        // Only IO and access errors are caught. They are logged and shown, and the method returns
        // false. Any other exception propagates to the caller.
        try { _app.Services.Store.Save(all); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("save profiles: " + ex.Message);
            MessageBox.Show(this, "Couldn’t save your profiles. " + ex.Message,
                "Sessions Pro for Cursor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private void BuildSwatches(WrapPanel panel, ProfileColor selected, Action<ProfileColor> pick)
    {
        // Creates one button for each ProfileColor value, in enum order. Only the selected value
        // gets a black ring.
        panel.Children.Clear();
        foreach (var color in Enum.GetValues<ProfileColor>())
        {
            // ProfileColors.Hex supplies a string that WPF's ColorConverter parses into a color.
            var fill = (Color)ColorConverter.ConvertFromString(ProfileColors.Hex(color));
            var ellipse = new System.Windows.Shapes.Ellipse
            {
                Width = 26, Height = 26,
                Fill = new SolidColorBrush(fill),
                Stroke = color == selected ? Brushes.Black : null,
                StrokeThickness = 2,
            };
            var b = new Button
            {
                Content = ellipse,
                Margin = new Thickness(0, 0, 8, 6),
                Padding = new Thickness(0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = color.ToString(),
            };
            // The template holds only a ContentPresenter, so the button shows just the circle,
            // with no default button border or background.
            b.Template = MinimalButtonTemplate();
            var captured = color;
            b.Click += (_, _) => pick(captured);
            panel.Children.Add(b);
        }
    }

    private static ControlTemplate MinimalButtonTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        t.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
        return t;
    }

    private string SuggestName()
    {
        // Returns the first of four names not already used, compared case-insensitively. Example:
        // with Work, personal and Client taken, it returns "Side Project". If all four are taken
        // and there are five profiles, it returns "Profile 6".
        var used = Profiles.Select(p => p.DisplayName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string[] names = ["Work", "Personal", "Client", "Side Project"];
        foreach (var name in names) if (!used.Contains(name)) return name;
        return "Profile " + (Profiles.Count + 1);
    }

    private ProfileColor NextColor()
    {
        // Returns the first color in this fixed order that no profile uses. If all ten are used,
        // it falls back to Purple.
        var used = Profiles.Select(p => p.Color).ToHashSet();
        return new[] { ProfileColor.Purple, ProfileColor.Blue, ProfileColor.Green, ProfileColor.Pink,
            ProfileColor.Orange, ProfileColor.Teal, ProfileColor.Red, ProfileColor.Indigo, ProfileColor.Brown, ProfileColor.Yellow }
            .FirstOrDefault(c => !used.Contains(c), ProfileColor.Purple);
    }

    private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only selections made by the user get past this check. Choosing a profile also leaves the
        // New or Settings panel.
        if (_refreshing || ProfilesList.SelectedItem is not Row row) return;
        _selectedId = row.Profile.Id;
        _mode = Mode.Auto;
        Refresh();
    }

    private void AddButton_Click(object sender, RoutedEventArgs e) => StartNewProfile();

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        _mode = Mode.Settings;
        Refresh();
        // The startup state is read asynchronously after the panel is shown, and the task is not
        // awaited.
        _ = RefreshStartupAsync();
    }

    private void CancelNewButton_Click(object sender, RoutedEventArgs e) { _mode = Mode.Auto; Refresh(); }

    private void BannerButton_Click(object sender, RoutedEventArgs e) => _bannerAction?.Invoke();

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NewName.Text.Trim();
        // An empty or whitespace-only name does nothing except return focus to the box.
        if (name.Length == 0) { NewName.Focus(); return; }

        // Import applies only when the choice is visible, so a hidden, stale radio selection
        // cannot trigger it.
        if (NewStartChoice.Visibility == Visibility.Visible && NewStartImport.IsChecked == true)
        {
            // Copies the normal Cursor's setup into a new profile.
            if (await MoveAsync(name, _newColor, CreateButton, NewProgress, NewStatus))
                _mode = Mode.Auto;
            Refresh();
            return;
        }

        var all = Profiles;
        // Names are unique case-insensitively, so "work" is rejected when "Work" exists.
        if (all.Any(p => string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "There's already a profile with that name.", "New profile", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Profile profile;
        try
        {
            profile = new Profile { Name = name, Color = _newColor, DataDirectory = _app.Services.ProfileFolder(name) };
            Directory.CreateDirectory(profile.DataDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log.Write("create profile folder: " + ex.Message);
            MessageBox.Show(this, "Couldn’t create a folder for this profile. Try a different name.\n\n" + ex.Message,
                "New profile", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        all.Add(profile);
        // If the save fails, the folder just created stays on disk and the profile is not added.
        if (!SaveProfiles(all)) return;
        _selectedId = profile.Id;
        _mode = Mode.Auto;
        // The notification drives the refresh that shows the new profile, already selected.
        _app.NotifyProfilesChanged();
        _app.OpenProfile(profile);
    }

    private async void MoveButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank name falls back to "Main", and the color is always Blue.
        var name = MoveName.Text.Trim().Length > 0 ? MoveName.Text.Trim() : "Main";
        await MoveAsync(name, ProfileColor.Blue, MoveButton, MoveProgress, MoveStatus);
    }

    /// Copies the stable Cursor's data into a new profile and opens it. Returns success.
    private async Task<bool> MoveAsync(string name, ProfileColor color, Button button, ProgressBar bar, TextBlock status)
    {
        var cursor = _app.Services.Cursor;
        // With no Cursor installed, the banner is refreshed so it explains why, and nothing is
        // copied.
        if (cursor is null) { RefreshBanner(); return false; }
        if (Profiles.Any(p => string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
        {
            status.Text = "There's already a profile with that name. Choose another name.";
            return false;
        }
        var folder = _app.Services.ProfileFolder(name);
        button.IsEnabled = false;
        bar.IsIndeterminate = true;
        bar.Visibility = Visibility.Visible;
        status.Text = "Copying your Cursor setup…";
        try
        {
            // The copy runs off the UI thread. The last argument is a check that is true while the
            // normal Cursor's user data reports a nonzero main process id.
            await Task.Run(() => CursorImporter.Import(cursor.DefaultUserData, cursor.DefaultExtensions,
                LaunchEnvironment.Folder("user-data", folder), LaunchEnvironment.Folder("extensions", folder),
                () => CursorWindows.MainProcessId(cursor.DefaultUserData) != 0));
            var all = Profiles;
            var profile = new Profile { Name = name, Color = color, DataDirectory = folder };
            all.Add(profile);
            // Saves directly rather than through SaveProfiles, so an IO error here falls into the
            // catch below, which removes the folder.
            _app.Services.Store.Save(all);
            Log.Write("copied the current Cursor's setup into \"" + name + "\"");
            status.Text = "";
            _selectedId = profile.Id;
            _app.NotifyProfilesChanged();
            _app.OpenProfile(profile);
            return true;
        }
        catch (Exception ex) when (ex is CursorImporter.Failure or IOException or UnauthorizedAccessException or SqliteFailure)
        {
            // Importer failures show their own message. Other errors get a generic prefix.
            status.Text = ex is CursorImporter.Failure f ? f.Message : "Couldn’t copy your Cursor setup: " + ex.Message;
            // Deletes the partly copied folder. Errors during this cleanup are ignored so the
            // original error remains the one shown.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { /* best effort */ }
            return false;
        }
        finally
        {
            // Runs on success and failure alike, so the button and progress bar are always reset.
            button.IsEnabled = true;
            bar.IsIndeterminate = false;
            bar.Visibility = Visibility.Collapsed;
        }
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } p) _app.OpenProfile(p);
    }

    private async void QuitProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } p) return;
        // Disabled while waiting, so a second quit request cannot start before the first finishes.
        QuitProfileButton.IsEnabled = false;
        try
        {
            // A false result means the profile is still running after the quit attempt.
            if (!await CursorWindows.QuitAsync(p))
                MessageBox.Show(this, "“" + p.DisplayName + "” is still open. Cursor may be asking about unsaved work; answer it there, then try again.",
                    "Quit", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            QuitProfileButton.IsEnabled = true;
            Refresh();
        }
    }

    private void RenameButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // Nothing happens for an empty name or the unchanged name.
        if (Selected is not { } p || name.Length == 0 || name == p.DisplayName) return;
        // The profile's own entry is excluded, so changing only its letter case is allowed.
        if (Profiles.Any(x => x.Id != p.Id && string.Equals(x.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "There's already a profile with that name.", "Rename", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Update(p.Id, x => x.Name = name);
    }

    private void ShowFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Explorer opens only when the profile's folder exists.
        if (Selected is { } p && Directory.Exists(p.DataDirectory))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{p.DataDirectory}\"")
            { UseShellExecute = true });
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } p) return;
        var answer = MessageBox.Show(this,
            "Delete the profile “" + p.DisplayName + "”?\n\nIts Cursor data on this PC (sign-in, local chats, settings, extensions) is deleted. Your Cursor account isn't changed.",
            "Delete profile", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.OK) return;
        // The profile is force-quit before its folder is deleted.
        CursorWindows.ForceQuit(p);
        var all = Profiles.Where(x => x.Id != p.Id).ToList();
        // The list is saved before the folder is deleted, so a failed save leaves both the profile
        // and its data in place.
        if (!SaveProfiles(all)) return;
        // Folder deletion errors are only logged. By this point the profile is already removed
        // from the saved list.
        try { Directory.Delete(p.DataDirectory, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("delete folder: " + ex.Message);
        }
        // Cleared so that the next refresh selects the first remaining profile.
        _selectedId = null;
        _app.NotifyProfilesChanged();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // On success, the key box is cleared. On failure with a device list reported, the paywall
        // is shown.
        if (await _app.License.ActivateAsync(KeyBox.Text)) KeyBox.Text = "";
        else if (_app.License.DeviceLimitDevices.Count > 0) _app.ShowPaywall();
        RefreshLicense();
    }

    private void BuyButton_Click(object sender, RoutedEventArgs e) => _app.License.Buy();

    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        var answer = MessageBox.Show(this,
            "Deactivate this PC? Your profiles here stop opening until you activate a license again.",
            "Deactivate", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;
        // The license display is redrawn after the request finishes.
        await _app.License.DeactivateThisPcAsync();
        RefreshLicense();
    }

    // MARK: Settings

    private async Task RefreshStartupAsync()
    {
        // A null result disables the checkbox and leaves it unchecked.
        var enabled = await StartupRegistration.IsEnabledAsync();
        StartupCheck.IsEnabled = enabled.HasValue;
        StartupCheck.IsChecked = enabled ?? false;
    }

    private async void StartupCheck_Click(object sender, RoutedEventArgs e)
    {
        var result = await StartupRegistration.SetEnabledAsync(StartupCheck.IsChecked == true);
        // Only a refused enable request is reported. Afterwards, the real state is read back so
        // the checkbox matches it.
        if (StartupCheck.IsChecked == true && result == false)
            MessageBox.Show(this, "Windows didn't allow it. Turn Sessions Pro on in Settings → Apps → Startup.",
                "Start at sign-in", MessageBoxButton.OK, MessageBoxImage.Information);
        await RefreshStartupAsync();
    }

    private enum Mode { Auto, New, Settings }

    /// <summary>
    /// One list entry. Refresh compares rows by content through the record's equality.
    /// </summary>
    private sealed record Row(Profile Profile, ImageSource Badge, string Name, string Subtitle, Visibility RunningVisibility);
}
