/*
 * Starts the tray program for the current Windows session. A few command-line switches run
 * headless self-tests or screenshot modes and end with an exit code. Otherwise a session-scoped
 * mutex allows one instance per session. A later start only forwards --log or --status to the
 * running instance through named auto-reset events and quits. The first instance checks whether
 * the machine configuration shows the tray, hooks crash reporting and starts the TrayController.
 * It then runs one background listener per event, which opens the matching window on the UI thread
 * until OnExit disposes the tray and the mutex.
 */
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Ipc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace LorvaLin.Drive.UI;

public partial class App : Application
{
    /// <summary>
    /// Owned from creation until OnExit disposes it; while it is held, later starts in the same
    /// session get created == false.
    /// </summary>
    private Mutex? _mutex;
    private TrayController? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        RestartRegistration.Register();

        // OnExplicitShutdown keeps windows closed during the run from ending the app before Run
        // returns; the returned int becomes the process exit code.
        if (e.Args.Length == 2 && e.Args[0] == "--screenshots")
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(ScreenshotMode.Run(this, e.Args[1]));
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--screenshots-express")
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(ScreenshotMode.RunExpress(this, e.Args[1]));
            return;
        }
        if (e.Args.Length == 3 && e.Args[0] == "--selbsttest-cache")
        {
            // Args[1] is parsed as an invariant-culture int (a non-numeric value throws), and
            // Args[2] is the output directory for the report.
            var size = int.Parse(e.Args[1], System.Globalization.CultureInfo.InvariantCulture);
            Directory.CreateDirectory(e.Args[2]);
            // Placed at -10000,-10000 and not activated, so the window renders and can be measured
            // without showing up on the desktop.
            var window = new StatusWindow(new TrayController(this))
            {
                Left = -10000, Top = -10000, Width = 1040, Height = 760, ShowActivated = false
            };
            window.Show();
            var report = window.CacheSelfTest(size, e.Args[2]);
            File.WriteAllText(Path.Combine(e.Args[2], "cache-selbsttest.txt"), report);
            Shutdown(0);
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--selbsttest-tooltip")
        {
            // Sample statuses cover idle, one transfer with 3 uploads of 12L << 20 = 12,582,912
            // bytes, 5 uploads waiting for connection, no connection, and one error; each output
            // line is the icon state left-aligned in 12 characters, then the tooltip.
            var states = new[]
            {
                MkStatus(OverallState.Synchronized),
                MkStatus(OverallState.Synchronized, 3, 12L << 20, transfers: 1),
                MkStatus(OverallState.Synchronized, 5, 40000, 5),
                MkStatus(OverallState.NoConnection, 5, 40000),
                MkStatus(OverallState.Synchronized, 2, 2048, errors: 1)
            };
            File.WriteAllLines(e.Args[1], states.Select(c => $"{TrayController.IconState(c),-12} {TrayController.ToolTipFor(c)}"));
            Shutdown(0);
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--selbsttest-status")
        {
            Directory.CreateDirectory(e.Args[1]);
            var window = new StatusWindow(new TrayController(this))
            {
                Left = -10000, Top = -10000, Width = 1100, Height = 760, ShowActivated = false
            };
            window.Show();
            // Polls for up to 15 seconds; each pushed frame ends via a Background-priority
            // callback, so queued higher-priority dispatcher work runs before the 50 ms sleep. The
            // exit code is 0 if data arrived and 2 on timeout.
            var frist = DateTime.UtcNow.AddSeconds(15);
            while (!window.HasData && DateTime.UtcNow < frist)
            {
                var frame = new System.Windows.Threading.DispatcherFrame();
                _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Func<bool>)(() => frame.Continue = false));
                System.Windows.Threading.Dispatcher.PushFrame(frame);
                Thread.Sleep(50);
            }
            window.SnapshotTabs(e.Args[1]);
            Shutdown(window.HasData ? 0 : 2);
            return;
        }

        var session = Process.GetCurrentProcess().SessionId;
        // The name includes the session id, so each logged-on session can run its own instance.
        _mutex = new Mutex(true, ProductInfo.UiMutexName(session), out var created);
        if (!created)
        {
            // Läuft in dieser Sitzung bereits eine Instanz, wird ihr nur der Auftrag
            // (--log/--status) signalisiert.
            foreach (var signal in new[] { ("--log", "Log"), ("--status", "Status") })
            {
                // Only switches present on the command line are forwarded; if the running instance
                // has not created its event yet, TryOpenExisting fails and that request is
                // dropped.
                if (e.Args.Contains(signal.Item1, StringComparer.OrdinalIgnoreCase)
                    && EventWaitHandle.TryOpenExisting(SignalName(session, signal.Item2), out var h))
                {
                    using (h)
                    {
                        h.Set();
                    }
                }
            }
            Shutdown();
            return;
        }

        // Blendet die Konfiguration das Infobereichssymbol aus, beendet sich das Programm sofort.
        try
        {
            // If loading the configuration throws, the exception is ignored and startup continues
            // with the tray shown.
            if (!new LorvaLin.Drive.Policy.ConfigurationLoader(new LorvaLin.Drive.Policy.WindowsRegistryReader(), null, null).Load().Machine.ShowTray)
            {
                Shutdown();
                return;
            }
        }
        catch (Exception)
        {
        }

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AgentLog.Report("Critical", "Tray-Programm abgestürzt", args.ExceptionObject.ToString() ?? "");
        // Setting Handled keeps the dispatcher running, so UI-thread exceptions are logged and
        // shown instead of ending the process; the AppDomain handler above sees exceptions that
        // escape elsewhere, such as on background threads.
        DispatcherUnhandledException += (_, args) =>
        {
            // Ungefangene Ausnahme: protokollieren, melden und weiterlaufen.
            AgentLog.Report("Error", "Tray-Programm",
                "Unerwarteter Fehler in der Oberfläche: " + args.Exception);
            MessageBox.Show("Unerwarteter Fehler in der LorvaLin.Drive-Oberfläche:\n\n" + args.Exception.Message,
                "LorvaLin.Drive", MessageBoxButton.OK, MessageBoxImage.Warning);
            args.Handled = true;
        };

        _tray = new TrayController(this);
        _tray.Start();

        // Handled after Start so the tray controller is running before a window is opened from the
        // command line.
        if (e.Args.Contains("--status", StringComparer.OrdinalIgnoreCase)) _tray.ShowStatus();
        if (e.Args.Contains("--log", StringComparer.OrdinalIgnoreCase)) _tray.ShowLog();

        // Spätere Starts in derselben Sitzung signalisieren über benannte Ereignisse,
        // welches Fenster diese Instanz öffnen soll.
        Listen(session, "Log", () => _tray!.ShowLog());
        Listen(session, "Status", () => _tray!.ShowStatus());
    }

    /// <summary>
    /// The Local\ prefix scopes the event to the session namespace; for example, session 2 and
    /// "Status" give Local\LorvaLin.Drive.UI.Status.2.
    /// </summary>
    private static string SignalName(int session, string window) =>
        $@"Local\LorvaLin.Drive.UI.{window}.{session}";

    /// <summary>Wartet in einem Hintergrundthread auf das benannte Ereignis und öffnet dann
    /// das Fenster im UI-Thread.</summary>
    private void Listen(int session, string window, Action open)
    {
        // Creates the event or opens an existing one; AutoReset means each Set releases exactly
        // one WaitOne and resets the event, so one signal opens one window.
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName(session, window));
        new Thread(() =>
        {
            // WaitOne has no timeout, and the background thread does not keep the process alive;
            // BeginInvoke posts open to the UI thread without waiting for it.
            while (signal.WaitOne())
                Dispatcher.BeginInvoke(open);
        })
        { IsBackground = true, Name = "Signal " + window }.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Builds a Running status with an empty version for the tooltip self-test; every count left
    /// out defaults to zero.
    /// </summary>
    internal static AgentStatus MkStatus(OverallState o, int n = 0, long bytes = 0, int noConn = 0, int errors = 0, int transfers = 0) =>
        new()
        {
            Version = "", State = AgentState.Running, Overall = o,
            PendingUploadCount = n, PendingBytes = bytes, PendingWaitingForConnection = noConn,
            PendingWithErrors = errors, ActiveTransfers = transfers
        };
}
