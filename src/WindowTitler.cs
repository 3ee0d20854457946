using System.Runtime.InteropServices;
using System.Windows.Threading;
using SessionsPro.Core;

namespace SessionsPro.App;

/// <summary>
/// Keeps every Cursor window titled with its profile's name by hooking window events
/// instead of polling. When Cursor rewrites a title, the part it wrote becomes the new
/// base and the profile name is put back on it.
/// </summary>
sealed class WindowTitler : IDisposable
{
    readonly AppServices _services;
    readonly List<nint> _hooks = [];
    Dictionary<uint, Profile> _byPid = [];     // live Cursor process → profile
    DateTime _mapAt = DateTime.MinValue;
    readonly Native.WinEventProc _proc;        // held so the delegate isn't collected
    // Per top-level window: the base last seen, the profile name we stamped on it, and
    // how many corrections in a row Cursor has undone.
    readonly Dictionary<nint, (string Base, string Profile, int Count)> _marked = [];
    readonly DispatcherTimer _minute = new() { Interval = TimeSpan.FromMinutes(1) };
    int _events, _retitles, _errors;           // window events, rewrites, and handler faults this minute

    public event Action<Profile?>? ForegroundProfileChanged;
    public Profile? Foreground { get; private set; }

    public WindowTitler(AppServices services)
    {
        _services = services;
        // The delegate is stored once so all three hooks share one instance that stays referenced
        // while they are installed.
        _proc = OnEvent;
        _minute.Tick += (_, _) => Report();
    }

    public void Start()
    {
        _hooks.Add(Native.SetWinEventHook(Native.EVENT_OBJECT_SHOW, Native.EVENT_OBJECT_SHOW,
            nint.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS));
        _hooks.Add(Native.SetWinEventHook(Native.EVENT_OBJECT_NAMECHANGE, Native.EVENT_OBJECT_NAMECHANGE,
            nint.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS));
        _hooks.Add(Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
            nint.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS));
        // Forced refresh inside, so the process map is current even if an event loaded it moments
        // ago.
        RetitleAll();   // catch windows that already alive before the hook went in
        _minute.Start();
    }

    /// <summary>Re-set every Cursor window to its profile's base. Run at startup.</summary>
    public void RetitleAll()
    {
        Refresh(force: true);
        foreach (var (pid, profile) in _byPid)
            foreach (var hwnd in CursorWindows.TopLevelWindows(pid))
                Apply(hwnd, profile);
    }

    void OnEvent(nint hook, uint type, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // An exception must not escape the hook callback.
        try { Handle(type, hwnd, idObject); }
        catch (Exception e) { if (_errors++ == 0) Log.Write("titles: window event failed: " + e.Message); }
    }

    void Handle(uint type, nint hwnd, int idObject)
    {
        if (hwnd == nint.Zero || idObject != Native.OBJID_WINDOW) return;
        _events++;
        var pid = Native.ProcessId(hwnd);
        // Unknown processes trigger a map reload at most every two seconds; name changes never
        // reload, since they fire far more often than shows or focus changes.
        if (!_byPid.ContainsKey(pid) && type != Native.EVENT_OBJECT_NAMECHANGE) Refresh(force: false);
        _byPid.TryGetValue(pid, out var profile);

        // Report when focus moves to a different profile's window, or off all of them.
        if (type == Native.EVENT_SYSTEM_FOREGROUND && !ReferenceEquals(profile, Foreground))
            if (profile is not null || Foreground is not null)
            {
                Foreground = profile;
                ForegroundProfileChanged?.Invoke(profile);
            }

        // Top-level Chrome windows only.
        if (profile is not null && Native.GetAncestor(hwnd, Native.GA_ROOT) == hwnd
            && Native.ClassName(hwnd) == "Chrome_WidgetWin_1")
            Apply(hwnd, profile);
    }

    void Apply(nint hwnd, Profile profile)
    {
        var title = Native.WindowText(hwnd);
        if (title.Length == 0) return;   // mid-creation; the next event covers it
        // A window seen for the first time gets a default entry with a null base and profile and a
        // count of zero.
        _marked.TryGetValue(hwnd, out var held);
        var desired = profile.DisplayName;
        // Strip both the name stamped last time and the current one to find the base.
        var newBase = WindowTitles.Base(title, held.Profile, desired);
        // Already titled as wanted: record the base and keep the count, so our own rewrite's
        // name-change event does not retitle again.
        if (title == WindowTitles.Desired(newBase, desired))
        {
            _marked[hwnd] = (newBase, desired, held.Count);
            return;
        }
        // A correction counts as undone only when the base is unchanged and the title came back
        // bare; any other change resets the run to zero.
        var consecutive = newBase == held.Base && title == newBase ? held.Count + 1 : 0;
        // After more than ten undone corrections in a row the window is skipped, until Report
        // zeroes the count at the next minute tick.
        if (consecutive > 10) return;   // Cursor keeps undoing the rewrite; leave the window alone
        _marked[hwnd] = (newBase, desired, consecutive);
        _retitles++;
        Native.SetWindowText(hwnd, WindowTitles.Desired(newBase, desired));
    }

    /// <summary>Log summaries, forget closed windows.</summary>
    void Report()
    {
        if (_retitles > 0)
            Log.Write($"titles: {_retitles} rewrites, {_events} window events in the last minute");
        if (_errors > 1) Log.Write($"titles: {_errors} window events failed in the last minute");
        _retitles = _errors = _events = 0;
        foreach (var hwnd in _marked.Keys.ToList())
            if (Native.IsWindow(hwnd)) _marked[hwnd] = (_marked[hwnd].Base, _marked[hwnd].Profile, 0);
            else _marked.Remove(hwnd);
    }

    void Refresh(bool force)
    {
        if (!force && DateTime.UtcNow - _mapAt < TimeSpan.FromSeconds(2)) return;
        _byPid = CursorWindows.RunningByProcess(_services.Store.Load());
        _mapAt = DateTime.UtcNow;
    }

    public void Dispose()
    {
        _minute.Stop();
        foreach (var hook in _hooks)
            if (hook != nint.Zero) Native.UnhookWinEvent(hook);
        _hooks.Clear();
    }
}
