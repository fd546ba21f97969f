/*
 * Launches the tray program for this session and relaunches it when it disappears. Tick is called
 * repeatedly and detects a running tray only through that program's session mutex. A launch with
 * no earlier sighting counts as a first start with a 5-second pause. A launch after the tray was
 * seen running counts as a restart, which needs the restart budget and is followed by its backoff.
 * A user exit or a used-up budget stops all further launches for the life of this instance.
 */
using System.ComponentModel;
using System.Diagnostics;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.Agent;

/// <summary>
/// Hält das Tray-Programm am Leben, solange seine Sitzung angemeldet ist: startet es, wenn es
/// nicht läuft, und gibt nach zu vielen Neustarts in kurzer Zeit auf.
/// </summary>
internal sealed class TraySupervisor
{
    private readonly IActivityLog _log;
    private readonly IEventLogWriter _eventLog;
    private readonly int _sessionId;
    /// <summary>
    /// The arguments 3 and ten minutes match the limit quoted in the give-up and restart messages.
    /// </summary>
    private readonly RestartBudget _budget = new(3, TimeSpan.FromMinutes(10));

    /// <summary>
    /// Set when the mutex is seen and cleared after each launch; it decides whether the next launch
    /// counts as a restart.
    /// </summary>
    private bool _seenRunning;
    private bool _userExited;
    private bool _gaveUp;
    private bool _missingReported;
    /// <summary>
    /// Earliest time for the next launch attempt; MinValue allows the first Tick to launch at once.
    /// </summary>
    private DateTime _notBeforeUtc;

    public TraySupervisor(IActivityLog log, IEventLogWriter eventLog, int sessionId)
    {
        _log = log;
        _eventLog = eventLog;
        _sessionId = sessionId;
        _notBeforeUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Ist die Überwachung abgeschaltet, wird das Tray-Programm nicht gestartet.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Benutzer hat Datei → Beenden gewählt: dann nicht gegen seinen Willen neu starten.
    /// </summary>
    public void UserExited()
    {
        _userExited = true;
        _log.Write(new LogEntry
        {
            Category = LogCategory.AgentLifecycle,
            Severity = LogSeverity.Info,
            Operation = "Tray-Programm beendet",
            Result = "Vom Benutzer",
            Message = "Das Tray-Programm wurde vom Benutzer beendet und wird bis zur nächsten Anmeldung nicht neu gestartet.",
        });
    }

    /// <summary>
    /// Only the existence of the mutex is checked; the opened handle is released immediately so
    /// this process does not keep the object alive.
    /// </summary>
    private bool IsRunning()
    {
        // Existiert der Mutex des Tray-Programms dieser Sitzung, läuft ein Exemplar.
        if (!Mutex.TryOpenExisting(ProductInfo.UiMutexName(_sessionId), out var mutex)) return false;
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// Regelmäßig aus dem Überwachungszyklus des Agenten aufgerufen.
    /// </summary>
    public void Tick(DateTime nowUtc)
    {
        // These permanent stops are checked before the mutex probe, so a stopped supervisor does
        // no work at all.
        if (!Enabled || _userExited || _gaveUp) return;

        if (IsRunning())
        {
            _seenRunning = true;
            return;
        }
        // The pause applies only when the tray is absent, so a running tray is still recorded
        // during the pause.
        if (nowUtc < _notBeforeUtc) return;

        var exe = Path.Combine(AppContext.BaseDirectory, "LorvaLin.Drive.UI.exe");
        // The file is checked on every due Tick, so a later-installed executable starts normally,
        // while the warning is logged once.
        if (!File.Exists(exe))
        {
            if (!_missingReported)
                _log.Write(new LogEntry { Category = LogCategory.AgentLifecycle, Severity = LogSeverity.Warning, Operation = "Tray-Programm starten", Result = "Nicht gefunden", Message = exe + " fehlt; das Tray-Programm kann nicht gestartet werden." });
            _missingReported = true;
            return;
        }

        var restart = _seenRunning;
        // Only restarts consume the budget; first starts and launches before any sighting are
        // free.
        if (restart && !_budget.TryTake(nowUtc))
        {
            _gaveUp = true;
            var loop = "Das Tray-Programm wurde in den letzten 10 Minuten dreimal neu gestartet und ist erneut beendet worden. Es wird nicht mehr automatisch gestartet; die Laufwerke funktionieren weiter. Neustart über das Startmenü „LorvaLin.Drive“ oder bei der nächsten Anmeldung.";
            _log.Write(new LogEntry { Category = LogCategory.AgentLifecycle, Severity = LogSeverity.Error, Operation = "Tray-Programm neu starten", Result = "Aufgegeben", Message = loop });
            _eventLog.Write(EventIds.TrayRestartGaveUp, LogSeverity.Error, loop);
            return;
        }

        try
        {
            // Disposing the Process object only releases the handle; the tray keeps running, and a
            // null result leaves ProcessId empty.
            using var process = Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            });
            _seenRunning = false;
            // Example: a first start at 12:00:00 blocks new attempts until 12:00:05, giving the
            // tray time to create its mutex.
            _notBeforeUtc = nowUtc + (restart ? _budget.Backoff(nowUtc) : TimeSpan.FromSeconds(5));
            _log.Write(new LogEntry
            {
                Category = LogCategory.AgentLifecycle,
                Severity = restart ? LogSeverity.Warning : LogSeverity.Info,
                Operation = restart ? "Tray-Programm neu starten" : "Tray-Programm starten",
                Result = "Gestartet",
                ProcessId = process?.Id,
                Message = restart
                    ? "Das Tray-Programm lief nicht mehr und wurde neu gestartet (Neustart " + _budget.Count(nowUtc) + " von höchstens 3 in 10 Minuten)."
                    : "Tray-Programm für diese Sitzung gestartet."
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // A failed start retries after one minute; _seenRunning is unchanged, so a failed
            // restart is again treated as a restart.
            _notBeforeUtc = nowUtc + TimeSpan.FromMinutes(1);
            _log.Write(new LogEntry { Category = LogCategory.AgentLifecycle, Severity = LogSeverity.Warning, Operation = "Tray-Programm starten", Result = "Fehler", ErrorText = ex.Message });
        }
    }
}
