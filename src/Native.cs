using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SessionsPro.App;

/// <summary>
/// Win32 imports from user32.dll and kernel32.dll, with small helpers that read a
/// window's text, class name and owning process.
/// </summary>
internal static class Native
{
    #region Window text and handles

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint h, StringBuilder s, int n);

    /// <summary>
    /// Titles longer than 511 characters come back cut short. If the call fails, the builder stays
    /// empty and "" is returned.
    /// </summary>
    public static string WindowText(nint h) { var s = new StringBuilder(512); GetWindowText(h, s, 512); return s.ToString(); }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint h, StringBuilder s, int n);

    public static string ClassName(nint h) { var s = new StringBuilder(256); GetClassName(h, s, 256); return s.ToString(); }

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint h, out uint pid);

    public static uint ProcessId(nint h) { GetWindowThreadProcessId(h, out uint pid); return pid; }

    /// <summary>
    /// When posted, this asks the window to close as if its close button were clicked, so the
    /// window can still prompt or refuse.
    /// </summary>
    public const uint WM_CLOSE = 0x0010;

    #endregion
    #region Window events and control

    /// <summary>
    /// Runs the event callback in our own process.
    /// </summary>
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    /// <summary>
    /// Skips events raised by this process's own windows.
    /// </summary>
    public const uint WINEVENT_SKIPOWNPROCESS = 0x0002;

    /// <summary>
    /// The same value is passed as both min and max of SetWinEventHook to hook just this one event.
    /// </summary>
    public const uint EVENT_OBJECT_SHOW = 0x8002;
    public const uint EVENT_OBJECT_NAMECHANGE = 0x800C;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool SetWindowText(nint h, string text);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint h, int cmd);

    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] public static extern bool IsWindow(nint h);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint h);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint h);

    /// <summary>
    /// Enumerate every top-level window.
    /// </summary>
    /// <param name="f">Callback invoked for each window. Return false to stop.</param>
    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc f, nint l);
    public delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    /// <summary>
    /// The ancestor of a window, such as its root owner.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint h, uint flags);

    /// <summary>GetAncestor's flag for the root window, by walking the chain of parents.</summary>
    public const uint GA_ROOT = 2;

    /// <summary>The idObject of a window event about the window itself, not a part of it.</summary>
    public const int OBJID_WINDOW = 0;

    /// <summary>
    /// Grant the foreground right to another process, which SetForegroundWindow refuses
    /// for a process that is not in the foreground.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int pid);

    /// <summary>
    /// The pid that owns the server end of a connected pipe.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    /// <summary>
    /// Returns without waiting for the target to handle the message, so a hung window can't block
    /// the caller.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool PostMessage(nint h, uint msg, nint w, nint l);

    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;

    /// <summary>
    /// With WINEVENT_OUTOFCONTEXT, hmod is zero and the callback runs on the hooking thread, which
    /// must pump messages. The delegate must stay referenced for as long as the hook exists, or the
    /// GC can collect it while Windows still calls it.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint SetWinEventHook(uint min, uint max, nint hmod, WinEventProc proc, uint pid, uint thread, uint flags);

    /// <summary>
    /// Must be called from the same thread that set the hook.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(nint hook);

    public delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time);

    #endregion
    /// <summary>
    /// A non-zero return means failure, including for a process without package identity. Passing
    /// length 0 returns the size the buffer needs.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);
}
