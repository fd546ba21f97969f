/*
 * Keeps a TaskbarIcon's tray entry registered with the shell, and reports each check or repair to
 * the agent through AgentLog. Two routes lead into Ensure: a 60-second timer, and a hidden
 * zero-sized window that watches for the TaskbarCreated message Explorer broadcasts after
 * rebuilding the tray. Ensure uses IsRegistered as its test. Only when that fails does it remove
 * and recreate the icon and then test again. Dispose stops the periodic timer and destroys the
 * window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using LorvaLin.Drive.Ipc;
using H.NotifyIcon;
namespace LorvaLin.Drive.UI;
internal sealed class TrayIconGuard : IDisposable
{
    /// <summary>
    /// RegisterWindowMessage returns the same id system-wide for the same string, so this value
    /// identifies Explorer's broadcast in WndProc.
    /// </summary>
    private static readonly uint TaskbarCreated = RegisterWindowMessage("TaskbarCreated");
    private readonly TaskbarIcon _icon;
    private readonly HwndSource _window;
    private readonly DispatcherTimer _timer;

    public TrayIconGuard(TaskbarIcon icon)
    {
        _icon = icon;
        // The window must be a real top-level window, because the TaskbarCreated broadcast only
        // goes to top-level windows.
        _window = new HwndSource(new HwndSourceParameters("LorvaLin.Drive.TrayGuard") { Width = 0, Height = 0,
            WindowStyle = unchecked((int)0x80000000) });
        _window.AddHook(WndProc);
        // A DispatcherTimer ticks on the UI thread, so Ensure and the icon calls run where the
        // icon was created.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _timer.Tick += (_, _) => Ensure("Regelmäßige Prüfung");
        _timer.Start();
    }

    /// <summary>
    /// The handled flag is never set, so every message, including TaskbarCreated, still reaches
    /// default processing.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == TaskbarCreated)
        {
            // Explorer hat das gesamte Tray neu aufgebaut. Kurz warten, damit
            // der Systembereich seine eigene Registrierung abschließen kann.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (_, _) =>
            {
                // Stopping the timer first makes it fire only once per TaskbarCreated.
                timer.Stop();
                // always is true so that an Info report is sent even when the icon survived the
                // restart.
                Ensure("Explorer neu gestartet (TaskbarCreated)", always: true);
            };
            timer.Start();
        }

        return IntPtr.Zero;
    }

    public bool IsRegistered()
    {
        try
        {
            var identifier = new NotifyIconIdentifier
            {
                cbSize = (uint)Marshal.SizeOf<NotifyIconIdentifier>(),
                hWnd = _icon.TrayIcon.WindowHandle,
                uID = 0,
                guidItem = _icon.TrayIcon.Id,
            };
            // The shell returns 0 (S_OK) only for an icon it knows. Any other result, or any
            // exception, counts as not registered.
            return Shell_NotifyIconGetRect(ref identifier, out _) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Ensure(string reason, bool always = false)
    {
        if (IsRegistered())
        {
            if (always)
                AgentLog.Report("Info", "Tray-Symbol", $"{reason}: Tray-Symbol ist angemeldet.");

            return;
        }

        try
        {
            // Removing first clears any half-registered entry before Create adds the icon again.
            _icon.TrayIcon.TryRemove();
            _icon.TrayIcon.Create();
            var registered = IsRegistered();
            // Warning means the repair worked; Error means the icon is still missing.
            AgentLog.Report(registered ? "Warning" : "Error", "Tray-Symbol",
                $"{reason}: Tray-Symbol fehlte und wurde neu angemeldet ({(registered ? "erfolgreich" : "weiterhin nicht sichtbar")}).");
        }
        catch (Exception exception)
        {
            AgentLog.Report("Error", "Tray-Symbol", $"{reason}: Tray-Symbol konnte nicht neu angemeldet werden: {exception.Message}");
        }
    }

    /// <summary>
    /// The field order must match the native identifier struct, and cbSize must carry its size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconIdentifier
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID;
        public Guid guidItem;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier identifier, out Rect iconLocation);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    public void Dispose()
    {
        _timer.Stop();
        _window.Dispose();
    }
}
