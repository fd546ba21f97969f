/*
 * Samples agent performance on a one-second timer and turns it into counter values, .NET gauges
 * and a snapshot for display. Each tick runs under _sync: it reads the shared static Telemetry,
 * Steps and SlowOperations counters plus the caller's gauges, and brings the instance set in line
 * with the mounted drives. It then fills each instance's Raw/Base arrays from the counter catalog,
 * appends them to that instance's 61-sample ring, and hands them to the optional publisher.
 * Windowed averages and rates come from comparing the current arrays with the oldest ring entry.
 * Start begins ticking, and Update swaps settings and can rebuild the publisher and instances. The
 * observable gauges read the same instances under the same lock.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using LorvaLin.Drive.Core.Telemetry;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Ipc;

namespace LorvaLin.Drive.Agent.Performance;

/// <summary>
/// Leistungsmessung des Agenten.
/// Jede Sekunde werden die Messwerte je Instanz (Gesamt, Sitzung, Laufwerk) aktualisiert.
/// Alle 10 Sekunden: langsame Abfragen (Lese-Cache-Belegung, freier Platz des Datenträgers).
/// </summary>
public sealed class PerformanceService : IDisposable
{
    /// <summary>
    /// Length of every instance's Raw and Base arrays; catalog ids index straight into them, so an
    /// id of 128 or more would throw on the first Fill.
    /// </summary>
    internal const int Slots = 128;                 // Plätze je Instanz (Zähler-Ids)
    /// <summary>
    /// Rings keep Window + 1 samples so that the oldest and newest are 60 ticks apart. At one tick
    /// per second that is roughly 60 seconds. The history queue is also capped at this many points.
    /// </summary>
    private const int Window = 60;                  // gleitendes Fenster in Sekunden
    private const int HistorySeconds = 300;         // 5 Minuten Verlauf
    /// <summary>
    /// Number of ticks averaged into one history point; 60 points of 5 ticks each cover 300
    /// seconds.
    /// </summary>
    private const int HistoryStep = 5;              // Sekunden je Verlaufspunkt

    /// <summary>
    /// Invoked once per tick while holding _sync; supplies mounted letters, backlog items, start
    /// time, online state and the optional transfer and capacity states.
    /// </summary>
    private readonly Func<PerfGauges> _gauges;
    /// <summary>
    /// Awaited only inside RefreshSlowAsync, which runs outside the lock.
    /// </summary>
    private readonly Func<Task<long>> _readCacheBytesSource;   // liefert die Belegung des Lese-Caches
    private readonly IActivityLog _log;
    private readonly int _sessionId;
    private readonly string _userName;
    private PerfCounterPublisher? _publisher;
    private PerfSettings _settings;
    private Timer? _timer;
    private long _readCacheBytes;       // Belegung des Lese-Caches, alle 10 Sekunden aktualisiert
    private long _volumeFreeBytes;      // freier Platz auf dem Speicher-Datenträger
    /// <summary>
    /// Compared with the current Throttled total each tick; any increase stamps _lastThrottleUtc.
    /// </summary>
    private long _lastThrottled;        // letzter Stand des Throttling-Zählers
    /// <summary>
    /// Set on the first failed tick and never reset, so later tick failures are swallowed without a
    /// log entry.
    /// </summary>
    private bool _tickFailedLogged;

    /// <summary>
    /// Keyed by instance name; each tick adds missing entries and removes those no longer wanted,
    /// and Update clears it.
    /// </summary>
    private readonly Dictionary<string, Instance> _instances = new(StringComparer.Ordinal);
    /// <summary>
    /// Averaged _Total down/up MB/s, one entry per HistoryStep ticks, oldest dropped beyond Window
    /// entries.
    /// </summary>
    private readonly Queue<(double DownMBps, double UpMBps)> _history = new();
    /// <summary>
    /// Guards instances, history, accumulators, settings, publisher and snapshot across the timer,
    /// Update, Snapshot, Measure and Dispose.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Monotonic seconds used for rate intervals, so wall-clock jumps do not distort throughput;
    /// DateTime.UtcNow is kept for ages and the throttling window.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Running sums of _Total DownNow/UpNow since the last history point, divided by _accCount when
    /// a point is written.
    /// </summary>
    private double _downAcc, _upAcc;
    private int _accCount;
    /// <summary>
    /// MinValue makes the very first tick start a slow refresh.
    /// </summary>
    private DateTime _lastSlowRefresh = DateTime.MinValue;   // letzte langsame Abfrage
    /// <summary>
    /// MinValue keeps Throttling false until an increase of the throttled counter is seen.
    /// </summary>
    private DateTime _lastThrottleUtc = DateTime.MinValue;   // letztes registriertes Throttling-Ereignis
    /// <summary>
    /// Replaced with a new object every tick, so readers holding an older reference keep a
    /// consistent view.
    /// </summary>
    private PerformanceDto _snapshot = new();
    private long _version;
    /// <summary>
    /// Cumulative lock-wait and commit totals per tick; the difference between first and last entry
    /// gives the 60-tick averages in StepAverage.
    /// </summary>
    private readonly Queue<(long LockWaitTicks, long LockWaitCount, long CommitTicks, long CommitCount)> _stepRing = new();

    public PerformanceService(PerfSettings settings, int sessionId, string userName,
        Func<PerfGauges> gauges, Func<Task<long>> readCacheBytes, IActivityLog log)
    {
        _settings = settings;
        _sessionId = sessionId;
        _userName = userName;
        _gauges = gauges;
        _readCacheBytesSource = readCacheBytes;
        _log = log;
        // Converts milliseconds to Stopwatch ticks, multiplying before dividing to keep precision;
        // with a frequency of 10,000,000 and 250 ms this gives 2,500,000 ticks, and values below 1
        // are clamped to 1 ms. The threshold lives in static Telemetry state, so it applies
        // process-wide.
        Telemetry.SlowThresholdTicks = Stopwatch.Frequency * Math.Max(1, settings.SlowOperationMs) / 1000;
        // Steps and SlowOperations are static, so constructing a service reconfigures them for the
        // whole process.
        ApplyStepSettings(settings, log);
        // Gauges exist from construction on, but report nothing until the first tick fills
        // _instances.
        RegisterMetrics();
    }

    /// <summary>
    /// Überträgt die Schrittmessung und die Schwelle des Langsam-Protokolls
    /// (0 = aus, sonst mindestens 50 ms).
    /// </summary>
    private static void ApplyStepSettings(PerfSettings settings, IActivityLog log)
    {
        Steps.Enabled = settings.StepTiming;
        // Examples: 0 or negative gives 0 (off), 20 is raised to 50, 300 stays 300.
        SlowOperations.Configure(log, settings.SlowLogMs <= 0 ? 0 : Math.Max(50, settings.SlowLogMs));
    }

    /// <summary>Erhöht sich nach jeder Messung.</summary>
    public long Version => Interlocked.Read(ref _version);

    /// <summary>
    /// Before the first tick this is the empty DTO from the field initializer; Version tells
    /// callers whether a newer snapshot exists.
    /// </summary>
    public PerformanceDto Snapshot { get { lock (_sync) return _snapshot; } }

    /// <summary>
    /// The publisher is created only when counters are enabled by settings, and stays null if
    /// TryCreate yields none. The timer first fires after one second and then every second;
    /// overlapping callbacks are serialized by the lock in Tick.
    /// </summary>
    public void Start()
    {
        if (_settings.CountersEnabled)
            _publisher = PerfCounterPublisher.TryCreate(_log);
        else
            _log.Write(new LogEntry
            {
                Category = LogCategory.Performance, Severity = LogSeverity.Info,
                Operation = "Leistungsindikatoren", Result = "Aus",
                Message = "Per Richtlinie „Leistungsindikatoren aktiv“ ausgeschaltet; Messwerte nur im Tray und als .NET-Metriken."
            });
        _timer = new Timer(_ => { Tick(); }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// The slow threshold and step settings are applied before taking the lock, because they are
    /// static. Publisher and instances are only rebuilt when CountersEnabled or
    /// UserNamesInInstances changes, because the second alters every instance name through the
    /// prefix.
    /// </summary>
    public void Update(PerfSettings settings)
    {
        Telemetry.SlowThresholdTicks = Stopwatch.Frequency * Math.Max(1, settings.SlowOperationMs) / 1000;
        ApplyStepSettings(settings, _log);
        lock (_sync)
        {
            // Other setting changes take effect on the next tick without losing the rings.
            var publisherChanged = settings.CountersEnabled != _settings.CountersEnabled
                                || settings.UserNamesInInstances != _settings.UserNamesInInstances;
            _settings = settings;
            if (!publisherChanged) return;
            _publisher?.Dispose();
            _publisher = settings.CountersEnabled ? PerfCounterPublisher.TryCreate(_log) : null;
            // Dropping instances empties their rings, so windowed values read null or 0 until two
            // new samples exist. Mbps accumulators also restart from zero.
            _instances.Clear();
        }
    }

    /// <summary>
    /// Runs one measurement synchronously on the caller's thread, through the same error handling
    /// as the timer.
    /// </summary>
    internal void TickNow() => Tick();

    /// <summary>
    /// Catches everything so that one failure does not surface from the timer callback; ticks
    /// continue every second, and only the first failure is logged.
    /// </summary>
    private void Tick()
    {
        try
        {
            lock (_sync) TickLocked();
        }
        catch (Exception ex)
        {
            if (!_tickFailedLogged)
            {
                _tickFailedLogged = true;
                _log.Write(new LogEntry
                {
                    Category = LogCategory.Error, Severity = LogSeverity.Warning,
                    Operation = "Leistungsmessung", Result = "Fehler", ErrorText = ex.Message,
                    Message = "Die Leistungsmessung hat einen Fehler gemeldet; der Agent arbeitet unverändert weiter (Meldung nur einmal)."
                });
            }
        }
    }

    /// <summary>
    /// The order matters. The instance set is reconciled before filling, the throttle stamp is
    /// updated before the snapshot, and _Total must exist at the lookup below, which holds because
    /// desired always lists it.
    /// </summary>
    private void TickLocked()
    {
        var now = DateTime.UtcNow;
        var t = _clock.Elapsed.TotalSeconds;
        var g = _gauges();

        // Runs when more than 10 seconds have passed since the last start, not since the last
        // completion.
        if (now - _lastSlowRefresh > TimeSpan.FromSeconds(10))
        {
            _lastSlowRefresh = now;
            // Not awaited, so the tick does not wait for I/O while holding _sync; the values it
            // stores are picked up by Fill on later ticks.
            _ = RefreshSlowAsync(g.CacheDirectory);
        }

        var volumes = Telemetry.AllDrives;
        // Sum of every drive meter plus the session meter; both _Total and the session-prefix
        // instance get this same sum.
        var sum = Sum(volumes.Append(Telemetry.Session));
        // Session 2 gives "S2", or "S2 " followed by the user name when user names are enabled;
        // drive instances append " D:".
        var prefix = _settings.UserNamesInInstances ? $"S{_sessionId} {_userName}" : $"S{_sessionId}";
        var desired = new List<(string Name, char Letter, DriveMeterValues Values)>
        {
            ("_Total", '\0', sum), (prefix, '\0', sum)
        };
        // Only the first character of each non-empty entry counts, upper-cased, so "d:\" and "D:"
        // both yield a single D.
        var active = g.MountedLetters.Where(l => l.Length > 0).Select(l => char.ToUpperInvariant(l[0])).Distinct();
        foreach (var letter in active.OrderBy(c => c))
        {
            var d = volumes.FirstOrDefault(x => x.Letter == letter);
            // A mounted letter with no matching meter still gets an instance, with all-zero drive
            // values.
            desired.Add(($"{prefix} {letter}:", letter, d is null ? default : Read(d)));
        }
        // ToList materializes the stale names before removal so the dictionary is not modified
        // while it is enumerated.
        foreach (var stale in _instances.Keys.Except(desired.Select(d => d.Name)).ToList())
        {
            _instances.Remove(stale);
            _publisher?.Remove(stale);
        }

        var throttled = Interlocked.Read(ref Telemetry.Throttled);
        // Only a rise counts; an unchanged or lower total leaves the last event time as it is.
        if (throttled > _lastThrottled) _lastThrottleUtc = now;
        _lastThrottled = throttled;

        foreach (var (name, letter, values) in desired)
        {
            if (!_instances.TryGetValue(name, out var inst))
                _instances[name] = inst = new Instance(name, letter);
            // Letter '\0' marks the session-wide instances, which receive every catalog counter;
            // drive instances only receive counters flagged PerDrive.
            Fill(inst, values, letter == '\0', g, now);
            // Must follow Fill: Advance compares the freshly filled Raw with the ring and writes
            // the Mbps slots that Fill cleared.
            Advance(inst, t);
            // The publisher receives the live arrays, which the next Fill clears and rewrites.
            _publisher?.Publish(name, inst.Raw, inst.Base);
        }
        var total = _instances["_Total"];

        _downAcc += total.DownNow;
        _upAcc += total.UpNow;
        // Example: DownNow of 1, 2, 3, 4, 5 over five ticks yields a history entry of 3.0, after
        // which the sums reset.
        if (++_accCount >= HistoryStep)
        {
            _history.Enqueue((_downAcc / _accCount, _upAcc / _accCount));
            while (_history.Count > Window) _history.Dequeue();
            _downAcc = _upAcc = 0; _accCount = 0;
        }

        // Durchsatz-Abtastung
        Telemetry.ThroughputSample.Record(total.DownNow + total.UpNow);

        // 60-Sekunden-Fenster für die Schrittmittelwerte
        _stepRing.Enqueue((Interlocked.Read(ref Steps.LockWaitTicks), Interlocked.Read(ref Steps.LockWaitCount),
            Interlocked.Read(ref Steps.CommitTicks), Interlocked.Read(ref Steps.CommitCount)));
        while (_stepRing.Count > Window + 1) _stepRing.Dequeue();

        // Built last so it sees this tick's instances, history, step ring and throttle stamp;
        // Version is bumped only after the new snapshot is stored.
        _snapshot = BuildSnapshot(total, now);
        Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// On the listed exception types the previous values stay in place; both values are written
    /// with Interlocked because Fill reads them from the tick thread.
    /// </summary>
    private async Task RefreshSlowAsync(string? cacheDirectory)
    {
        try
        {
            var cache = await _readCacheBytesSource().ConfigureAwait(false);
            Interlocked.Exchange(ref _readCacheBytes, cache);

            if (!string.IsNullOrEmpty(cacheDirectory))
            {
                // The full path is resolved first so that a relative cache directory still yields
                // a drive root, for example C:\cache\x giving C:\.
                var root = Path.GetPathRoot(Path.GetFullPath(cacheDirectory));
                if (root is not null)
                    Interlocked.Exchange(ref _volumeFreeBytes, new DriveInfo(root).AvailableFreeSpace);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // eine veraltete Anzeige ist ungefährlich
        }
    }

    /// <summary>
    /// A copy of one DriveMeter's counters at one moment; the + operator adds field by field so
    /// several meters can be summed.
    /// </summary>
    private readonly record struct DriveMeterValues(
        long FilesDownloaded, long BytesDownloaded, long FilesUploaded, long BytesUploaded, long UploadChunks,
        long OpenWaitCount, long OpenWaitTicks, long ListWaitCount, long ListWaitTicks,
        long CallbackCount, long CallbackTicks, long SlowOps, long DeltaCount, long DeltaTicks, long DeltaChanges,
        long ReadCacheHits, long ReadCacheLookups, long DirCacheHits, long DirCacheLookups,
        long Conflicts, long ConflictCopies, long UploadFailures)
    {
        public static DriveMeterValues operator +(DriveMeterValues a, DriveMeterValues b) => new(
            a.FilesDownloaded + b.FilesDownloaded, a.BytesDownloaded + b.BytesDownloaded,
            a.FilesUploaded + b.FilesUploaded, a.BytesUploaded + b.BytesUploaded, a.UploadChunks + b.UploadChunks,
            a.OpenWaitCount + b.OpenWaitCount, a.OpenWaitTicks + b.OpenWaitTicks,
            a.ListWaitCount + b.ListWaitCount, a.ListWaitTicks + b.ListWaitTicks,
            a.CallbackCount + b.CallbackCount, a.CallbackTicks + b.CallbackTicks,
            a.SlowOps + b.SlowOps, a.DeltaCount + b.DeltaCount, a.DeltaTicks + b.DeltaTicks, a.DeltaChanges + b.DeltaChanges,
            a.ReadCacheHits + b.ReadCacheHits, a.ReadCacheLookups + b.ReadCacheLookups,
            a.DirCacheHits + b.DirCacheHits, a.DirCacheLookups + b.DirCacheLookups,
            a.Conflicts + b.Conflicts, a.ConflictCopies + b.ConflictCopies, a.UploadFailures + b.UploadFailures);
    }

    /// <summary>
    /// Each field is read on its own, so a count and its ticks may come from slightly different
    /// moments.
    /// </summary>
    private static DriveMeterValues Read(DriveMeter m) => new(
        Volatile.Read(ref m.FilesDownloaded), Volatile.Read(ref m.BytesDownloaded),
        Volatile.Read(ref m.FilesUploaded), Volatile.Read(ref m.BytesUploaded), Volatile.Read(ref m.UploadChunks),
        Volatile.Read(ref m.OpenWaitCount), Volatile.Read(ref m.OpenWaitTicks),
        Volatile.Read(ref m.ListWaitCount), Volatile.Read(ref m.ListWaitTicks),
        Volatile.Read(ref m.CallbackCount), Volatile.Read(ref m.CallbackTicks),
        Volatile.Read(ref m.SlowOps), Volatile.Read(ref m.DeltaCount), Volatile.Read(ref m.DeltaTicks), Volatile.Read(ref m.DeltaChanges),
        Volatile.Read(ref m.ReadCacheHits), Volatile.Read(ref m.ReadCacheLookups),
        Volatile.Read(ref m.DirCacheHits), Volatile.Read(ref m.DirCacheLookups),
        Volatile.Read(ref m.Conflicts), Volatile.Read(ref m.ConflictCopies), Volatile.Read(ref m.UploadFailures));

    /// <summary>
    /// An empty sequence yields all zeros.
    /// </summary>
    private static DriveMeterValues Sum(IEnumerable<DriveMeter> ms)
    {
        var s = new DriveMeterValues();
        foreach (var m in ms) s += Read(m);
        return s;
    }

    private static long Ms(long ticks) => (long)Telemetry.Ms(ticks);

    /// <summary>
    /// Raw holds each counter's cumulative value or numerator, and Base holds the denominator for
    /// averaged and fractional counters. Both arrays are cleared first, so slots not written for
    /// this instance read as 0. Drive instances only see backlog items whose first path character
    /// matches their letter.
    /// </summary>
    private void Fill(Instance inst, DriveMeterValues v, bool session, PerfGauges g, DateTime now)
    {
        var raw = inst.Raw;
        var basev = inst.Base;
        Array.Clear(raw); Array.Clear(basev);

        // Item1 is matched by its first character, Item2 is summed as bytes and Item3 is the
        // oldest timestamp used for the age.
        var backlog = inst.Letter == '\0'
            ? g.Backlog
            : g.Backlog.Where(x => x.Item1.Length > 0 && char.ToUpperInvariant(x.Item1[0]) == inst.Letter).ToList();

        foreach (var def in PerfCounterCatalog.Counters)
        {
            // Skips session-only counters for drive instances.
            if (!session && !def.PerDrive) continue;
            var id = def.Id;
            switch (def.Source)
            {
                case PerfSource.FilesDownloaded:           raw[id] = v.FilesDownloaded; break;
                case PerfSource.BytesDownloaded:           raw[id] = v.BytesDownloaded; break;
                case PerfSource.FilesUploaded:             raw[id] = v.FilesUploaded; break;
                case PerfSource.BytesUploaded:             raw[id] = v.BytesUploaded; break;
                case PerfSource.UploadChunks:              raw[id] = v.UploadChunks; break;
                // Milliseconds go to Raw and the operation count to Base, so the windowed average
                // is delta ms over delta count.
                case PerfSource.OpenWait:                  raw[id] = Ms(v.OpenWaitTicks); basev[id] = v.OpenWaitCount; break;
                case PerfSource.ListWait:                  raw[id] = Ms(v.ListWaitTicks); basev[id] = v.ListWaitCount; break;
                case PerfSource.Callback:                  raw[id] = Ms(v.CallbackTicks); basev[id] = v.CallbackCount; break;
                case PerfSource.SlowOps:                   raw[id] = v.SlowOps; break;
                // Process-wide Telemetry values come not from the drive values v, so every
                // instance that receives them shows the same number.
                case PerfSource.GraphRequests:             raw[id] = Interlocked.Read(ref Telemetry.GraphRequests); break;
                case PerfSource.RestRequests:              raw[id] = Interlocked.Read(ref Telemetry.RestRequests); break;
                case PerfSource.GraphLatency:
                    raw[id] = Ms(Interlocked.Read(ref Telemetry.GraphTicks));
                    basev[id] = Interlocked.Read(ref Telemetry.GraphRequests); break;
                case PerfSource.RestLatency:
                    raw[id] = Ms(Interlocked.Read(ref Telemetry.RestTicks));
                    basev[id] = Interlocked.Read(ref Telemetry.RestRequests); break;
                case PerfSource.Throttled:                 raw[id] = Interlocked.Read(ref Telemetry.Throttled); break;
                // Stored in milliseconds, published as whole seconds with the remainder truncated.
                case PerfSource.RetryAfterSeconds:         raw[id] = Interlocked.Read(ref Telemetry.RetryAfterMs) / 1000; break;
                case PerfSource.ServerErrors:              raw[id] = Interlocked.Read(ref Telemetry.ServerErrors); break;
                case PerfSource.ClientErrors:              raw[id] = Interlocked.Read(ref Telemetry.ClientErrors); break;
                case PerfSource.Token:
                    raw[id] = Ms(Interlocked.Read(ref Telemetry.TokenTicks));
                    basev[id] = Interlocked.Read(ref Telemetry.TokenCount); break;
                case PerfSource.Delta:                     raw[id] = Ms(v.DeltaTicks); basev[id] = v.DeltaCount; break;
                case PerfSource.DeltaChanges:              raw[id] = v.DeltaChanges; break;
                case PerfSource.ReadCache:                 raw[id] = v.ReadCacheHits; basev[id] = v.ReadCacheLookups; break;
                // Shifting by 20 converts bytes to MiB, truncated; 3,145,728 bytes gives 3.
                case PerfSource.ReadCacheMB:               raw[id] = Interlocked.Read(ref _readCacheBytes) >> 20; break;
                case PerfSource.Evictions:                 raw[id] = Interlocked.Read(ref Telemetry.Evictions); break;
                case PerfSource.DirCache:                  raw[id] = v.DirCacheHits; basev[id] = v.DirCacheLookups; break;
                case PerfSource.CacheVolumeFreeMB:         raw[id] = Interlocked.Read(ref _volumeFreeBytes) >> 20; break;
                case PerfSource.CacheVolumeWarningMB:      raw[id] = g.VolumeWarningMB; break;
                case PerfSource.BacklogItems:              raw[id] = backlog.Count; break;
                case PerfSource.BacklogMB:                 raw[id] = backlog.Sum(x => x.Item2) >> 20; break;
                // Age of the oldest backlog item relative to this tick, in whole seconds; 0 when
                // there is no backlog.
                case PerfSource.OldestBacklogSec:          raw[id] = backlog.Count == 0 ? 0 : (long)(now - backlog.Min(x => x.Item3)).TotalSeconds; break;
                case PerfSource.Conflicts:                 raw[id] = v.Conflicts; break;
                case PerfSource.ConflictCopies:            raw[id] = v.ConflictCopies; break;
                case PerfSource.UploadFailures:            raw[id] = v.UploadFailures; break;
                case PerfSource.MountedDrives:             raw[id] = g.MountedLetters.Count; break;
                case PerfSource.UptimeSec:                 raw[id] = (long)(now - g.StartedUtc).TotalSeconds; break;
                case PerfSource.Online:                    raw[id] = g.Online ? 1 : 0; break;
                case PerfSource.LockWait:
                    raw[id] = Ms(Interlocked.Read(ref Steps.LockWaitTicks));
                    basev[id] = Interlocked.Read(ref Steps.LockWaitCount); break;
                case PerfSource.SqliteCommit:
                    raw[id] = Ms(Interlocked.Read(ref Steps.CommitTicks));
                    basev[id] = Interlocked.Read(ref Steps.CommitCount); break;
                case PerfSource.SlowLogged:
                    raw[id] = Interlocked.Read(ref SlowOperations.Logged); break;
                case PerfSource.TransfersActiveSmall:
                    raw[id] = g.Transfer?.ActiveSmall ?? 0; break;
                case PerfSource.TransfersActiveLarge:
                    raw[id] = g.Transfer?.ActiveLarge ?? 0; break;
                case PerfSource.TransferQueueSmall:
                    raw[id] = g.Transfer?.QueuedSmall ?? 0; break;
                case PerfSource.TransferQueueLarge:
                    raw[id] = g.Transfer?.QueuedLarge ?? 0; break;
                case PerfSource.ThrottleEventsPerMinute:
                    raw[id] = g.Transfer?.ThrottlesPerMinute ?? 0; break;
                case PerfSource.UploadSessionsResumed:
                    raw[id] = g.Transfer?.Resumed ?? 0; break;
                case PerfSource.UploadSessionsStarted:
                    raw[id] = g.Transfer?.Started ?? 0; break;
                case PerfSource.BandwidthLimitActive:
                    raw[id] = (g.Transfer?.BandwidthLimit ?? false) ? 1 : 0; break;

                case PerfSource.UnsentMB:
                    // Integer division to whole MiB; a null capacity state counts as 0.
                    raw[id] = (g.Capacity?.UnsentBytes ?? 0) / (1024 * 1024); break;
                case PerfSource.CacheOccupancy:
                    // A fraction scaled to a rounded percentage, so 0.456 becomes 46.
                    raw[id] = (long)Math.Round((g.Capacity?.Occupancy ?? 0) * 100.0); break;
                case PerfSource.BrakeActive:
                    raw[id] = (g.Capacity?.Braking ?? false) ? 1 : 0; break;
                case PerfSource.WritesRejected:
                    raw[id] = g.Capacity?.Rejected ?? 0; break;
                case PerfSource.MassCopyDetected:
                    raw[id] = (g.Capacity?.MassCopy ?? false) ? 1 : 0; break;
                case PerfSource.MappingRefreshes:
                    raw[id] = Interlocked.Read(ref Telemetry.MappingRefresh.Total); break;
                case PerfSource.MappingRefreshFailures:
                    raw[id] = Interlocked.Read(ref Telemetry.MappingRefresh.Failed); break;
                case PerfSource.MappingRefreshLastMs:
                    raw[id] = Interlocked.Read(ref Telemetry.MappingRefresh.LastDurationMs); break;
                case PerfSource.MappingsAdded:
                    raw[id] = Interlocked.Read(ref Telemetry.MappingRefresh.Added); break;
                case PerfSource.MappingsRemoved:
                    raw[id] = Interlocked.Read(ref Telemetry.MappingRefresh.Removed); break;
                case PerfSource.MappingsMarked:
                    raw[id] = Interlocked.Read(ref Telemetry.MappingRefresh.Marked); break;
                case PerfSource.MappingsBlocked:
                    raw[id] = Interlocked.Read(ref Telemetry.MappingRefresh.BlockedByBrake); break;
            }
        }
    }

    /// <summary>
    /// First throws if the catalog has no counter for the source, so the static ids below fail type
    /// initialization when one is missing.
    /// </summary>
    private static int IdOf(PerfSource source) => PerfCounterCatalog.Counters.First(c => c.Source == source).Id;
    private static readonly int IdBytesDown = IdOf(PerfSource.BytesDownloaded);
    private static readonly int IdBytesUp = IdOf(PerfSource.BytesUploaded);
    /// <summary>
    /// Fill never writes these Mbps slots; Advance sets them after each Fill.
    /// </summary>
    private static readonly int IdMbpsDown = IdOf(PerfSource.DownloadMBps60);
    private static readonly int IdMbpsUp = IdOf(PerfSource.UploadMBps60);

    /// <summary>
    /// Derives instantaneous and 60-sample throughput for one instance, then stores this tick's
    /// arrays in its ring. With an empty ring, a fake previous sample one second earlier with the
    /// same values makes every first rate 0.
    /// </summary>
    private static void Advance(Instance inst, double t)
    {
        var last = inst.Ring.Count > 0 ? inst.Ring.Last() : (T: t - 1, inst.Raw, inst.Base);
        var base60 = inst.Ring.Count > 0 ? inst.Ring.Peek() : last;
        // dt is at least 1 ms to avoid dividing by zero, and dt60 at least one second.
        var dt = Math.Max(0.001, t - last.T);
        var dt60 = Math.Max(1.0, t - base60.T);

        // Example: 5,242,880 more bytes over 2 seconds gives 2.5 MiB/s; a falling counter is
        // clamped to 0.
        inst.DownNow = Math.Max(0, inst.Raw[IdBytesDown] - last.Raw[IdBytesDown]) / dt / 1048576.0;
        inst.UpNow = Math.Max(0, inst.Raw[IdBytesUp] - last.Raw[IdBytesUp]) / dt / 1048576.0;
        inst.Down60 = Math.Max(0, inst.Raw[IdBytesDown] - base60.Raw[IdBytesDown]) / dt60 / 1048576.0;
        inst.Up60 = Math.Max(0, inst.Raw[IdBytesUp] - base60.Raw[IdBytesUp]) / dt60 / 1048576.0;
        // Accumulates thousandths of MB/s with Base growing 1000 per tick, so a consumer dividing
        // delta Raw by delta Base gets the mean MB/s; a Down60 of 2.5 adds 2500 over 1000.
        inst.MbpsDownAcc += (long)(inst.Down60 * 1000);
        inst.MbpsUpAcc += (long)(inst.Up60 * 1000);
        inst.MbpsTicks += 1000;
        inst.Raw[IdMbpsDown] = inst.MbpsDownAcc; inst.Base[IdMbpsDown] = inst.MbpsTicks;
        inst.Raw[IdMbpsUp] = inst.MbpsUpAcc; inst.Base[IdMbpsUp] = inst.MbpsTicks;

        // Clones are needed because Raw and Base are reused and cleared by the next Fill.
        inst.Ring.Enqueue((t, (long[])inst.Raw.Clone(), (long[])inst.Base.Clone()));
        while (inst.Ring.Count > Window + 1) inst.Ring.Dequeue();
    }

    /// <summary>
    /// Ratio of the growth of Raw over the growth of Base since the oldest ring sample, times
    /// factor. It returns null with fewer than two samples or no growth in Base. Example: 300 more
    /// ms over 4 more opens gives 75; 45 hits of 50 lookups with factor 100 gives 90.
    /// </summary>
    private static double? Window60(Instance inst, PerfSource source, double factor = 1.0)
    {
        if (inst.Ring.Count < 2) return null;
        var id = IdOf(source);
        var (_, raw, basev) = inst.Ring.Peek();
        var denom = inst.Base[id] - basev[id];
        return denom > 0 ? (inst.Raw[id] - raw[id]) * factor / denom : null;
    }

    /// <summary>
    /// The newest ring entry is this tick's sample, so its time pairs with the current Raw; the
    /// span is clamped to at least one second and a falling counter gives 0.
    /// </summary>
    private static double PerSecond60(Instance inst, PerfSource source)
    {
        if (inst.Ring.Count < 2) return 0;
        var id = IdOf(source);
        var (t0, raw0, _) = inst.Ring.Peek();
        var (t1, _, _) = inst.Ring.Last();
        return Math.Max(0, inst.Raw[id] - raw0[id]) / Math.Max(1.0, t1 - t0);
    }

    /// <summary>
    /// Drive rows come from instances with a letter, sorted by letter; the session-wide values come
    /// from _Total.
    /// </summary>
    private PerformanceDto BuildSnapshot(Instance total, DateTime now)
    {
        var drives = _instances.Values
            .Where(i => i.Letter != '\0')
            .OrderBy(i => i.Letter)
            .Select(i => new DrivePerformanceDto($"{i.Letter}:",
                Math.Round(i.Down60, 2), Math.Round(i.Up60, 2),
                Round(Window60(i, PerfSource.OpenWait)),
                (int)i.Raw[IdOf(PerfSource.BacklogItems)], i.Raw[IdOf(PerfSource.BacklogMB)],
                (int)i.Raw[IdOf(PerfSource.OldestBacklogSec)],
                Round(Window60(i, PerfSource.ReadCache, 100))))
            .ToList();

        var snap = new PerformanceDto
        {
            DownMBps = Math.Round(total.DownNow, 2),
            UpMBps = Math.Round(total.UpNow, 2),
            DownMBps60 = Math.Round(total.Down60, 2),
            UpMBps60 = Math.Round(total.Up60, 2),
            AvgOpenWaitMs = Round(Window60(total, PerfSource.OpenWait)),
            AvgGraphLatencyMs = Round(Window60(total, PerfSource.GraphLatency)),
            ThrottledPerMinute = Math.Round(PerSecond60(total, PerfSource.Throttled) * 60.0, 1),
            Throttling = now - _lastThrottleUtc < TimeSpan.FromSeconds(60),
            BacklogItems = (int)total.Raw[IdOf(PerfSource.BacklogItems)],
            BacklogMB = total.Raw[IdOf(PerfSource.BacklogMB)],
            OldestBacklogSec = (int)total.Raw[IdOf(PerfSource.OldestBacklogSec)],
            ReadCacheHitRatio = Round(Window60(total, PerfSource.ReadCache, 100)),
            CounterState = _publisher?.State ?? (_settings.CountersEnabled ? "nicht registriert" : "per Richtlinie ausgeschaltet"),
            InstancePrefix = _settings.UserNamesInInstances ? $"S{_sessionId} {_userName}" : $"S{_sessionId}",
            HistoryDown = _history.Select(h => Math.Round(h.DownMBps, 3)).ToList(),
            HistoryUp = _history.Select(h => Math.Round(h.UpMBps, 3)).ToList(),
            HistoryStepSeconds = HistoryStep,
            Drives = drives,
            StepTiming = Steps.Enabled,
            AvgLockWaitMs = StepAverage(lockWait: true),
            AvgSqliteCommitMs = StepAverage(lockWait: false),
            SlowLogThresholdMs = SlowOperations.ThresholdMs,
            SlowOperationsLastHour = SlowOperations.LastHourCount(now),
            SlowOperationsSuppressed = Interlocked.Read(ref SlowOperations.Suppressed),
            SlowOperations = SlowOperations.Slowest(10, now).Select(o => new SlowOperationDto(
                o.TimeUtc, o.OperationText, o.Drive == char.MinValue ? "" : $"{o.Drive}:", o.TotalMs, o.Size, o.StepsText,
                o.CorrelationId, o.Path)).ToList(),
            LockHolds = Steps.HoldStats().Select(h => new LockHoldDto(
                h.Holder, h.Count, h.MeanMs, h.P99Ms, h.MaxMs, h.JournalMs)).ToList()
        };
        // Many fields rely on this tick's Advance having run, since Window60 and PerSecond60 read
        // the rings.
        return snap;
    }

    /// <summary>Mittlere Dauer je Vorgang über das gesamte 60-Sekunden-Fenster.</summary>
    private double? StepAverage(bool lockWait)
    {
        // Needs two samples; returns null when no operations were counted in the window. Example:
        // 40 ms of lock wait over 8 waits gives 5.0.
        if (_stepRing.Count < 2) return null;
        var (lw, lc, cm, cc) = _stepRing.Peek();
        var (lw2, lc2, cm2, cc2) = _stepRing.Last();
        var ms = lockWait ? Telemetry.Ms(lw2 - lw) : Telemetry.Ms(cm2 - cm);
        var count = lockWait ? lc2 - lc : cc2 - cc;
        return count > 0 ? Math.Round(ms / count, 2) : null;
    }

    /// <summary>
    /// Keeps null as null and rounds other values to one decimal.
    /// </summary>
    private static double? Round(double? v) => v is null ? null : Math.Round(v.Value, 1);

    // ------------------------------------------------------ .NET-Metriken

    private void RegisterMetrics()
    {
        // Each catalog name becomes a gauge name: lower-cased, non-alphanumerics turned into
        // underscores, outer underscores trimmed and then prefixed. For example "Read Cache MB"
        // becomes lorvalin.read_cache_mb.
        foreach (var def in PerfCounterCatalog.Counters)
        {
            // Each gauge closure captures its own definition.
            var def0 = def;
            var name = "lorvalin." + new string(def.Name.ToLowerInvariant()
                .Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray())
                .Trim('_').Replace("__", "_", StringComparison.Ordinal);
            Telemetry.Meter.CreateObservableGauge<double>(name, () => Measure(def0), description: def.Name);
        }
    }

    /// <summary>
    /// Called by metric listeners on their own threads; the lock keeps them from reading arrays
    /// while a tick is clearing and refilling them. _Total is skipped, every other instance is
    /// tagged with its name, and null values are left out.
    /// </summary>
    private IEnumerable<Measurement<double>> Measure(PerfCounterDefinition def)
    {
        var result = new List<Measurement<double>>();
        lock (_sync)
        {
            foreach (var inst in _instances.Values)
            {
                if (inst.Name == "_Total") continue;
                double? value = def.Kind switch
                {
                    PerfCounterKind.Rate => PerSecond60(inst, def.Source),
                    PerfCounterKind.Raw => inst.Raw[def.Id],
                    PerfCounterKind.Avg => Window60(inst, def.Source),
                    PerfCounterKind.Frac => Window60(inst, def.Source, 100),
                    PerfCounterKind.Mbps => def.Source == PerfSource.DownloadMBps60 ? inst.Down60 : inst.Up60,
                    _ => null
                };
                if (value is { } v)
                    result.Add(new Measurement<double>(v, new KeyValuePair<string, object?>("instance", inst.Name)));
            }
        }
        return result;
    }

    /// <summary>
    /// Per-instance counter state; the arrays are allocated once and reused by every tick.
    /// </summary>
    private sealed class Instance
    {
        public readonly string Name;
        public readonly char Letter;
        /// <summary>
        /// Cumulative values or numerators, indexed by catalog id.
        /// </summary>
        public readonly long[] Raw;
        /// <summary>
        /// Denominators for averaged and fractional counters; zero for plain counters.
        /// </summary>
        public readonly long[] Base;
        /// <summary>
        /// Up to Window + 1 past samples with their clock time, the oldest serving as the window
        /// start.
        /// </summary>
        public readonly Queue<(double T, long[] Raw, long[] Base)> Ring;
        /// <summary>
        /// Cumulative Mbps numerators and their shared denominator, written to the Mbps slots by
        /// Advance.
        /// </summary>
        public long MbpsDownAcc, MbpsUpAcc, MbpsTicks;
        public double DownNow, UpNow, Down60, Up60;

        public Instance(string name, char letter)
        {
            Name = name; Letter = letter;
            Raw = new long[Slots]; Base = new long[Slots];
            Ring = new Queue<(double, long[], long[])>();
        }
    }

    /// <summary>
    /// The timer is disposed first so no further ticks are scheduled, and the publisher is disposed
    /// under the lock so a running tick does not publish to it mid-disposal.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
        lock (_sync) _publisher?.Dispose();
    }
}
