using System.Collections.Concurrent;
using System.Globalization;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.FileSystem.Capacity;

/// <summary>
/// Bewacht die Einhaltung von Reserve, Budget und Kontingent sowie den sanften
/// Schutzkanal: eine Bremse mit Hysterese, die Schreibvorgänge verzögert, die
/// Ablehnung zu großer Einzeldateien und die Erkennung von Massenkopien.
/// Thread-sicher; Uhr und Volumen-Abfrage sind austauschbar.
/// </summary>
public sealed partial class CapacityGuard
{
    private readonly Func<long> _unsentBytes;
    private readonly IVolumeProbe _volume;
    private readonly string _hostPath;
    private readonly Func<long> _profileRoom;
    private readonly Func<bool> _migrationFlag;
    private readonly IOperationsLog _ops;
    private readonly NoticeBoard _notices;
    private readonly IActivityLog _log;
    private readonly TimeProvider _time;

    // Gleitendes Zeitfenster der übertragenen Bytes und Dateien (Massenkopie-Erkennung).
    private readonly ConcurrentQueue<(DateTime ts, long bytes, int files)> _window = new();
    private readonly object _sync = new();
    private long _windowBytes;
    private int _windowFiles;

    // Cache-Belegung: gepuffert plus seit dem letzten Volumen-Stand Geschriebenes.
    private long _unsent;
    private long _sinceRefresh;

    // Freier Platz des realen Volumens, zeitgedrosselt aktualisiert.
    private long _hostFree = long.MaxValue;
    private DateTime _refreshedUtc = DateTime.MinValue;

    // Speicher-Richtlinie des Profils (Byte-Raum).
    private long _profileRoomValue;

    // Bremse und Rückmeldungen.
    private bool _braking;
    private bool _massCopy;
    private long _rejected;
    private DateTime _lastBrakeNotice = DateTime.MinValue;
    private DateTime _lastMassNotice = DateTime.MinValue;
    private DateTime _lastHardNotice = DateTime.MinValue;
    private DateTime _lastSingleNotice = DateTime.MinValue;
    private readonly ConcurrentDictionary<string, DateTime> _quotaNoticed = new(StringComparer.OrdinalIgnoreCase);

    public CapacityGuard(
        CapacitySettings settings,
        Func<long> unsentBytes,
        IVolumeProbe volume,
        string hostPath,
        Func<long> profileRoom,
        Func<bool> migrationFlag,
        IOperationsLog ops,
        NoticeBoard notices,
        IActivityLog log,
        TimeProvider? time = null)
    {
        Settings = settings;
        _unsentBytes = unsentBytes;
        _volume = volume;
        _hostPath = hostPath;
        _profileRoom = profileRoom;
        _migrationFlag = migrationFlag;
        _ops = ops;
        _notices = notices;
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Aktuelle Budget-Kennzahlen.</summary>
    public CapacitySettings Settings { get; set; }

    public long UnsentBytes => Interlocked.Read(ref _unsent) + Interlocked.Read(ref _sinceRefresh);

    /// <summary>Belegung des Budgets mit ungesendeten Daten (0.0 bis 1.0).</summary>
    public double Occupancy
    {
        get
        {
            var limit = Settings.UnsentLimit;
            return limit > 0 ? Math.Min(1.0, (double)UnsentBytes / limit) : 0.0;
        }
    }

    /// <summary>Bremse geschlossen (hat Schreibdurchsätze in diesem Augenblick gedrosselt).</summary>
    public bool Braking => Volatile.Read(ref _braking);

    public bool MassCopyDetected => Volatile.Read(ref _massCopy);

    /// <summary>Anzahl abgelehnter Schreibvorgänge (Diagnose und Statusbild).</summary>
    public long Rejected => Interlocked.Read(ref _rejected);

    /// <summary>
    /// Gemeinsame Obergrenze für den lokalen Hydratationscache: der kleinere Wert aus
    /// Profil-Speicher-Richtlinie und verbleibendem Budget-Platz, damit der Lesecache
    /// das gemeinsame Budget nicht von der Schreibseite aus aushebelt.
    /// </summary>
    public long ReadCacheQuota(long policyQuota)
        => Math.Max(0, Math.Min(policyQuota, Settings.BudgetBytes - UnsentBytes));

    /// <summary>
    /// Verfügbarer Platz für neue Schreibvorgänge: der kleinste Wert aus Budget-Platz,
    /// Platz des realen Volumens oberhalb der Reserve, Profil-Speicher-Richtlinie und
    /// Server-Kontingent. Dient als Platz-Auskunft an den Client; daher zeitgedrosselt aktuell.
    /// </summary>
    public long AvailableBytes(long? quotaRemaining)
    {
        Refresh(force: false);
        var budget = Math.Max(0, Settings.UnsentLimit - UnsentBytes);
        var host = Math.Max(0, (Interlocked.Read(ref _hostFree) - Settings.ReserveBytes
                                                                - Interlocked.Read(ref _sinceRefresh)));
        var policy = Interlocked.Read(ref _profileRoomValue);
        var headroom = host > long.MaxValue - policy ? long.MaxValue : host + policy;
        var available = Math.Min(budget, headroom);
        if (quotaRemaining is { } quota)
            available = Math.Min(available, Math.Max(0, quota));
        return available;
    }

    /// <summary>Meldet eine neu angelegte Datei in das gleitende Massenkopie-Fenster.</summary>
    public void FileCreated()
    {
        Record(0, 1);
        _ = CheckMassCopy(out _);
    }

    /// <summary>
    /// Entscheidung vor einem Schreibvorgang: darf er geschehen, wie lange höchstens
    /// durch Bremse und Einzelvorgang-Begrenzung verzögert, und mit welcher Begründung.
    /// Hartes Nein bei Überschreitung der Reserve, des Budgets einzelner Dateien und
    /// des Server-Kontingents.
    /// </summary>
    public WriteDecision BeforeWrite(long newSize, long growth, string? site = null, long? quotaRemaining = null)
    {
        if (growth <= 0) return WriteDecision.Allow; // Kürzen gibt nur frei
        Refresh(force: false);
        var s = Settings;
        var now = _time.GetUtcNow().UtcDateTime;

        // 1) Einzeldatei größer als gesamtes Budget: ablehnen (statt am Ende hängen bleiben).
        if (newSize > s.BudgetBytes)
        {
            if (Throttle(ref _lastSingleNotice, now, TimeSpan.FromMinutes(1)))
            {
                var text = $"Die Datei ist größer als der Cache von LorvaLin.Drive ({Gb(s.BudgetBytes)} GB) und kann nicht angenommen werden. Bitte über das Webportal hochladen oder die IT bitten, den Cache zu vergrößern.";
                _notices.Add(NoticeKind.UploadProblem, "LorvaLin.Drive – Datei zu groß", text);
                _ops.Write(OperationsEvent.SingleFileTooLarge, LogSeverity.Warning,
                    $"Einzeldatei über dem Cache-Budget abgelehnt ({Gb(newSize)} GB > {Gb(s.BudgetBytes)} GB).",
                    1, newSize);
            }
            return Reject("Datei größer als das Cache-Budget");
        }

        // 2) Harte Grenze: Reserve des realen Volumens unangetastet.
        var hostFree = Interlocked.Read(ref _hostFree) - Interlocked.Read(ref _sinceRefresh);
        if (hostFree - growth < s.ReserveBytes)
        {
            if (Throttle(ref _lastHardNotice, now, TimeSpan.FromMinutes(5)))
            {
                var text = $"Der Datenträger des Caches ist fast voll (Reserve {Gb(s.ReserveBytes)} GB erreicht). Neue Änderungen werden abgelehnt, bis hochgeladen ist; bereits gespeicherte Änderungen bleiben erhalten.";
                _notices.Add(NoticeKind.UploadProblem, "LorvaLin.Drive – Datenträger voll", text);
                _ops.Write(OperationsEvent.HardLimitReached, LogSeverity.Error,
                    $"Volume-Reserve erreicht ({Gb(Math.Max(0, hostFree))} GB frei, Reserve {Gb(s.ReserveBytes)} GB); neue Schreibvorgänge abgelehnt.",
                    bytes: UnsentBytes);
                _log.Write(new Core.Logging.LogEntry
                {
                    Category = Core.Logging.LogCategory.Fallback,
                    Severity = Core.Logging.LogSeverity.Error,
                    Operation = "Harte Grenze",
                    Result = "Datenträger voll",
                    Message = text,
                });
            }
            return Reject("Volume-Reserve erreicht");
        }

        // 2b) Kontingent der Website: ablehnen, wenn der Zuwachs das verbleibende Kontingent übersteigt.
        if (quotaRemaining is { } remaining && remaining < growth)
        {
            var key = site ?? "?";
            if (!_quotaNoticed.TryGetValue(key, out var lastNotice) ||
                now - lastNotice > TimeSpan.FromMinutes(10))
            {
                _quotaNoticed[key] = now;
                _notices.Add(NoticeKind.UploadProblem, "LorvaLin.Drive – Speicherkontingent erschöpft",
                    $"Das Speicherkontingent der Website „{key}“ ist erschöpft ({Gb(Math.Max(0, remaining))} GB frei). Neue Dateien dort werden abgelehnt.");
            }
            return Reject("Website-Kontingent erschöpft");
        }

        Record(growth, 0);
        Interlocked.Add(ref _sinceRefresh, growth);

        // 3) Erkennung Massenkopie (Regelung nach MassCopyMode).
        if (CheckMassCopy(out var limit) && limit)
            return Reject("Massenkopie begrenzt");

        // 4) Sanfter Kanal: Bremse. Unter der unteren Marke freier Lauf.
        UpdateBrake();
        if (!Braking)
            return WriteDecision.Allow;

        var fraction = Math.Clamp((Occupancy - s.BrakeLow) / Math.Max(0.01, 1.0 - s.BrakeLow), 0.05, 1.0);
        var delay = TimeSpan.FromMilliseconds(s.MaxDelay.TotalMilliseconds * fraction);
        return new WriteDecision(false, delay, null);
    }

    private WriteDecision Reject(string reason)
    {
        Interlocked.Increment(ref _rejected);
        return new WriteDecision(true, TimeSpan.Zero, reason);
    }

    /// <summary>Bremse nach Marken (Hysterese); Übergänge ins Operations-Log.</summary>
    private void UpdateBrake()
    {
        var s = Settings;
        var occupancy = Occupancy;
        var now = _time.GetUtcNow().UtcDateTime;
        bool changed;
        bool nowClosed;
        lock (_sync)
        {
            var was = _braking;
            if (!_braking && occupancy >= s.BrakeHigh) _braking = true;
            else if (_braking && occupancy < s.BrakeLow) _braking = false;
            changed = was != _braking;
            nowClosed = _braking;
        }

        var text = $"Kopieren wird gebremst, Upload läuft ({Gb(UnsentBytes)} von {Gb(s.UnsentLimit)} GB).";
        if (changed)
        {
            _ops.Write(nowClosed ? OperationsEvent.BrakeActive : OperationsEvent.BrakeReleased,
                nowClosed ? LogSeverity.Warning : LogSeverity.Info,
                nowClosed
                    ? $"Bremse aktiv: {occupancy:P0} des Budgets mit ungesendeten Daten belegt (obere Marke {s.BrakeHigh:P0})."
                    : $"Bremse gelöst: {occupancy:P0} (untere Marke {s.BrakeLow:P0}).",
                bytes: UnsentBytes);
            _log.Write(new Core.Logging.LogEntry
            {
                Category = Core.Logging.LogCategory.Fallback,
                Severity = Core.Logging.LogSeverity.Info,
                Operation = "Bremse",
                Result = nowClosed ? "Aktiv" : "Gelöst",
                Message = text,
            });
        }

        if (nowClosed && Throttle(ref _lastBrakeNotice, now, TimeSpan.FromMinutes(5)))
        {
            _notices.Add(NoticeKind.Info, "LorvaLin.Drive – Kopieren gebremst", text);
        }
    }

    /// <summary>Trägt Bytes und Dateien ins gleitende Fenster ein und entfernt veraltete Einträge.</summary>
    private void Record(long bytes, int files)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        _window.Enqueue((now, bytes, files));
        Interlocked.Add(ref _windowBytes, bytes);
        Interlocked.Add(ref _windowFiles, files);
        var cutoff = now - Settings.MassCopyWindow;
        while (_window.TryPeek(out var head) && head.ts < cutoff && _window.TryDequeue(out head))
        {
            Interlocked.Add(ref _windowBytes, -head.bytes);
            Interlocked.Add(ref _windowFiles, -head.files);
        }
    }

    private bool CheckMassCopy(out bool limit)
    {
        limit = false;
        var s = Settings;
        if (s.MassCopy == MassCopyMode.Off) return false;
        var bytes = Interlocked.Read(ref _windowBytes);
        var files = Volatile.Read(ref _windowFiles);
        var detected = bytes > s.MassCopyBytes || files > s.MassCopyFiles;
        var was = Volatile.Read(ref _massCopy);
        Volatile.Write(ref _massCopy, detected);

        if (!detected) return false;
        var now = _time.GetUtcNow().UtcDateTime;
        if (!was)
        {
            _ops.Write(OperationsEvent.MassCopyDetected, LogSeverity.Warning,
                $"Massenkopie erkannt: {Gb(bytes)} GB bzw. {files} Dateien in {s.MassCopyWindow.TotalMinutes:N0} min " +
                $"(Modus {(s.MassCopy == MassCopyMode.Limit ? "Begrenzen" : "Hinweis")}{(_migrationFlag() ? ", Feature „Migration“ aktiv" : "")}).",
                files, bytes);
        }
        if (Throttle(ref _lastMassNotice, now, TimeSpan.FromMinutes(30)))
        {
            _notices.Add(NoticeKind.Info, "LorvaLin.Drive – größerer Datenumzug",
                "Das sieht nach einem größeren Datenumzug aus. Die Übertragung kann lange dauern. Für Migrationen empfiehlt sich ein Migrationswerkzeug. Bitte sprechen Sie Ihre IT an.");
        }
        // Eine verordnete Migration (Feature-Flag) bekommt freie Bahn.
        limit = s.MassCopy == MassCopyMode.Limit && !_migrationFlag();
        return true;
    }

    /// <summary>Liefert true (und merkt sich den Zeitpunkt), höchstens alle <paramref name="interval"/>.</summary>
    private bool Throttle(ref DateTime last, DateTime now, TimeSpan interval)
    {
        lock (_sync)
        {
            if (now - last < interval) return false;
            last = now;
            return true;
        }
    }

    private static string Gb(long bytes) => (bytes / 1024.0 / 1024.0 / 1024.0).ToString("N1", CultureInfo.GetCultureInfo("de-DE"));
}
