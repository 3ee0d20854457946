/*
 * A modal blocker that mirrors the license state: each time the license reports a change, Refresh
 * rebuilds the texts and shows or hides the panels, and it closes the window once a license is in
 * place. Buttons pass straight through to the license object, which does the work and raises
 * Changed again, so the window keeps no state of its own beyond the last device list it drew.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SessionsPro.Core;

namespace SessionsPro.App
{
    // Blocker shown until there is a verified license. Offers Buy and a Key box, handles the
    // per-computer limit, and shows the countdown before profiles close.
    public partial class PaywallWindow : Window
    {
        private readonly AppController _app;
        internal PaywallWindow(AppController app)
        {
            _app = app;
            InitializeComponent();
            PriceText.Text = "$15";
            BuyButton.Content = "Buy for $15";
            AddComputersButton.Content = $"Add {LicenseClient.DeviceLimitExtension} more computers ({LicenseClient.DevicePackPriceLabel})";
            // The handler is removed when the window closes, so later license changes no longer
            // reach a closed window.
            _app.License.Changed += Refresh;
            Closed += (_, _) => _app.License.Changed -= Refresh;
            Refresh();
        }

        void Refresh()
        {
            var l = _app.License;
            // This is the window's only way out on success: every path to a license ends with this
            // check.
            if (l.IsLicensed) { Close(); return; }
            WaitingPanel.Visibility = l.WaitingForPayment ? Visibility.Visible : Visibility.Collapsed;
            BuyButton.Visibility = l.WaitingForPayment ? Visibility.Collapsed : Visibility.Visible;
            SubtitleText.Text = l.PreviewOver
                ? "Your free preview has ended."
                : "Activate your license on this PC.";
            MessageText.Text = l.Message ?? "";
            DevicesPanel.Visibility = l.DeviceLimitDevices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Show the limit the server reported when it gave us the list, rather than a constant in
            // the client, in case it ever changes.
            var max = l.DeviceLimitMax ?? l.DeviceLimitDevices.Count;
            DevicesHeadline.Text = $"This license is already used on all {max} of its computers. Deactivate one, or add {LicenseClient.DeviceLimitExtension} more, to use it here:";
            PackPendingText.Visibility = l.DevicePackPending ? Visibility.Visible : Visibility.Collapsed;
            // Recreating every row restarts any scrolling and resets focus inside the list, so only do
            // it when the list itself has changed.
            var signature = string.Join("|", l.DeviceLimitDevices.Select(d => $"{d.DeviceId}:{d.Name}:{d.LastSeen}"));
            // The signature joins id, name and last-seen time of each device, so renaming a device
            // or a new last-seen time also counts as a change.
            if (signature != _devicesSignature)
            {
                _devicesSignature = signature;
                DevicesList.ItemsSource = l.DeviceLimitDevices
                    .Select(d => new DeviceRow(d, d.Name, "Last used " + DateTimeOffset.FromUnixTimeSeconds(d.LastSeen).LocalDateTime.ToString("d MMM yyyy")))
                    .ToList();
            }
            // For 2 minutes 5 seconds left this reads "2:05", with the seconds padded to two
            // digits. A paused countdown shows the pause line instead, and no countdown at all
            // leaves the text empty.
            CountdownText.Text = l.CountdownRemaining is { } remaining && !l.CountdownPaused
                ? (remaining > System.TimeSpan.Zero
                    ? $"Without a license, your profiles close in {(int)remaining.TotalMinutes}:{remaining.Seconds:00}."
                    : "Your profiles are closed. They open again once you have a license.")
                : (l.CountdownRemaining.HasValue && l.CountdownPaused ? "The countdown is paused while you finish." : "");
            // Disabling the whole window while a request runs blocks a second click from starting
            // another.
            IsEnabled = !l.Busy;
        }

        private void Buy_Click(object sender, RoutedEventArgs e) => _app.License.Buy();
        private void ReopenCheckout_Click(object sender, RoutedEventArgs e) => _app.License.Buy();
        private void CancelWaiting_Click(object sender, RoutedEventArgs e) => _app.License.CancelWaiting();
        private async void Activate_Click(object sender, RoutedEventArgs e) => await _app.License.ActivateAsync(KeyBox.Text);

        private async void AddComputers_Click(object sender, RoutedEventArgs e)
        {
            await _app.License.BuyDevicePackAsync();
        }

        private void CancelDeviceLimit_Click(object sender, RoutedEventArgs e)
        {
            _app.License.CancelDeviceLimit();
        }

        private async void DeactivateDevice_Click(object sender, RoutedEventArgs e)
        {
            // The clicked control's Tag carries its row, and a click without one does nothing.
            var row = (sender as FrameworkElement)?.Tag as DeviceRow;
            if (row is null) return;
            await _app.License.DeactivateOtherAndActivateAsync(row.Device);
        }

        private string? _devicesSignature;

        private sealed record DeviceRow(LicenseClient.Device Device, string Name, string LastSeenText);
    }
}
