using System.Drawing;
using SessionsPro.Core;
using Forms = System.Windows.Forms;

namespace SessionsPro.App;

/// <summary>
/// The app's icon in the notification area. Its menu is built afresh each time it opens,
/// since profiles come and go.
/// </summary>
sealed class TrayIcon : IDisposable
{
    const string AppName = "Sessions Pro for Cursor";

    readonly AppController _app;
    readonly Forms.NotifyIcon _icon;
    Icon? _badge;   // the foreground profile's icon, ours to dispose

    public TrayIcon(AppController app)
    {
        _app = app;
        var menu = new Forms.ContextMenuStrip();
        menu.Opening += (_, e) =>
        {
            BuildMenu(menu);
            // A menu with no items is cancelled before it opens; it has items now.
            e.Cancel = false;
        };
        _icon = new Forms.NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = AppName,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => _app.ShowMainWindow();
    }

    void BuildMenu(Forms.ContextMenuStrip menu)
    {
        foreach (var old in menu.Items.Cast<Forms.ToolStripItem>().ToList())
            old.Dispose();
        menu.Items.Clear();
        var foreground = _app.ForegroundProfile;
        foreach (var profile in _app.Services.Store.Load())
        {
            var item = new Forms.ToolStripMenuItem(profile.DisplayName) { Checked = profile.Id == foreground?.Id };
            item.Click += (_, _) => _app.OpenProfile(profile);
            menu.Items.Add(item);
        }
        if (menu.Items.Count > 0)
            menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Open all", null, (_, _) => _app.OpenAll());
        menu.Items.Add("New profile…", null, (_, _) => _app.ShowMainWindow(newProfile: true));
        menu.Items.Add("Show " + AppName, null, (_, _) => _app.ShowMainWindow());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Quit", null, async (_, _) => await _app.QuitFromTrayAsync());
    }

    /// <summary>The foreground profile's badge and name; null puts back the app's own icon.</summary>
    public void ShowActive(Profile? profile)
    {
        var old = _badge;
        _badge = profile is null ? null : ProfileIcons.TrayIcon(profile);
        _icon.Icon = _badge ?? SystemIcons.Application;
        var text = profile is null ? AppName : $"{AppName}: {profile.DisplayName}";
        // The shell takes at most 63 characters of tooltip here.
        _icon.Text = text.Length > 63 ? text[..62] + "…" : text;
        old?.Dispose();
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _badge?.Dispose();
    }
}
