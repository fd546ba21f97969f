using System.Diagnostics;
using System.Globalization;
using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.Core.Telemetry;

/// <summary>
/// Erkennt Vorgänge, die länger als die konfigurierte Schwelle gedauert haben.
/// </summary>
/// <remarks>
/// <para><b>Ursache.</b> Aus den Teilzeiten wird der Schritt mit dem größten eigenen Anteil
/// die Ursache; überwiegt der nicht gemessene Rest, steht <c>"nicht gemessen"</c> da.
/// Eingehüllte Schritte werden vom einhüllenden abgezogen, damit <c>cache.load</c> nicht
/// zur Ursache wird, obwohl die <c>http.*</c>-Läufe darin liegen. Da sich Teilzeiten
/// überschneiden (<c>sqlite.journal</c> enthält den Commit), ist der Eintrag ein Indiz.</para>
///
/// <para><b>Drosselung.</b> Höchstens 20 Einträge je Minute gehen ins Protokoll; weitere
/// werden nur gezählt. Die Vorgänge der letzten Stunde bleiben für
/// <see cref="Slowest"/> im Gedächtnis.</para>
/// </remarks>
public static class SlowOperations
{
    /// <summary>Vorgabe des Schwellwerts in Millisekunden.</summary>
    public const int DefaultThresholdMs = 500;

    /// <summary>Schwellwert in Millisekunden.</summary>
    public static int ThresholdMs => (int)(ThresholdTicks * 1000L / Stopwatch.Frequency);

    /// <summary>Höchstzahl der Einträge im Protokoll je Minute.</summary>
    public const int MaxPerMinute = 20;

    /// <summary>Ursache, wenn der nicht gemessene Rest überwiegt.</summary>
    public const string Unmeasured = "nicht gemessen";

    private static readonly object Sync = new();
    private static readonly List<SlowOperation> Recent = new();

    /// <summary>Schwellwert in Stopwatch-Ticks.</summary>
    public static long ThresholdTicks = Stopwatch.Frequency * DefaultThresholdMs / 1000;

    private static IActivityLog? _log;
    private static long _windowStart;
    private static int _windowCount;
    private static int _suppressedSinceLast;

    /// <summary>Seit dem Start entdeckte langsame Vorgänge.</summary>
    public static long Detected;

    /// <summary>Davon ins Protokoll geschrieben.</summary>
    public static long Logged;

    /// <summary>Davon nur gezählt, weil die Minutengrenze schon überschritten war.</summary>
    public static long Suppressed;

    /// <summary>
    /// Schritte, deren Zeit in der des Schlüssels enthalten ist; sie zählen nicht zu dessen
    /// eigenem Anteil.
    /// </summary>
    private static readonly Dictionary<string, string[]> Contains = new(StringComparer.Ordinal)
    {
        ["sqlite.journal"] = ["sqlite.commit"],
        ["cache.lookup"] = ["sqlite.query", "sqlite.commit", "lock.wait"],
        ["cache.write"] = ["sqlite.query", "sqlite.commit", "lock.wait"],
        ["cache.load"] =
        [
            "http.graph", "http.rest", "http.content", "http.slot_wait", "token",
            "cache.write", "sqlite.query", "sqlite.commit", "lock.wait"
        ],
        ["dircache.load"] =
        [
            "http.graph", "http.rest", "http.slot_wait", "token",
            "delta.process", "sqlite.query", "sqlite.commit", "lock.wait"
        ],
        ["delta.process"] = ["sqlite.query", "sqlite.commit", "lock.wait"]
    };

    /// <summary>Setzt das Protokoll und den Schwellwert.</summary>
    public static void Configure(IActivityLog log, int thresholdMs)
    {
        _log = log;
        // Zero or a negative value stores 0, and IsSlow then never fires. With a
        // Stopwatch.Frequency of 10,000,000, 500 ms gives 5,000,000 ticks.
        ThresholdTicks = thresholdMs <= 0 ? 0 : Stopwatch.Frequency * thresholdMs / 1000L;
    }

    /// <summary>Wahr, wenn der Vorgang die Schwelle erreicht hat. Ohne Schwellwert nie.</summary>
    public static bool IsSlow(long ticks) => ThresholdTicks > 0 && ticks >= ThresholdTicks;

    /// <summary>
    /// Wertet einen gemessenen Vorgang aus. Liefert den Eintrag, auch wenn die Drosselung
    /// ihn nur zählt.
    /// </summary>
    /// <remarks>
    /// Ohne eingerichtetes Protokoll bleibt der Eintrag nur im Gedächtnis und lässt sich über
    /// <see cref="Slowest"/> holen.
    /// </remarks>
    /// <param name="nowTimestamp">Zeitstempel für die Drosselung; Vorgabe ist die aktuelle Zeit.</param>
    /// <param name="nowUtc">Zeit des Eintrags in UTC; Vorgabe ist die aktuelle Zeit.</param>
    public static SlowOperation Report(StepContext context, long totalTicks, string path,
        long? nowTimestamp = null, DateTime? nowUtc = null)
    {
        // An empty Correlation is replaced by a fresh Guid, so every entry has its own id.
        var item = new SlowOperation(
            nowUtc ?? DateTime.UtcNow,
            context.Correlation != Guid.Empty ? context.Correlation : Guid.NewGuid(),
            context.Operation,
            context.Drive,
            Math.Round(Telemetry.Ms(totalTicks), 1),
            context.Size,
            context.Breakdown(),
            path);

        long now = nowTimestamp ?? Stopwatch.GetTimestamp();

        // Beim Warten auf das Lock den Halter nennen, der in dieser Zeit am längsten hielt.
        if (item.Cause == "lock.wait")
        {
            // The window covers exactly this operation's measured span, from its start to start
            // plus total.
            item = item with { Holder = Steps.LongestHoldBetween(context.Start, context.Start + totalTicks, Environment.CurrentManagedThreadId) };
        }


        int suppressedBefore;
        bool log;
        lock (Sync)
        {
            Detected++;
            Recent.Add(item);
            // Expiry uses the entry's own time, so a nowUtc passed in also controls what drops
            // out.
            Trim(item.TimeUtc);

            // This is a fixed one-minute window that the first report after expiry restarts. It
            // does not slide, so up to 40 entries can be logged close together across a boundary.
            if (now - _windowStart >= Stopwatch.Frequency * 60)
            {
                _windowStart = now;
                _windowCount = 0;
            }

            // A suppressed entry is still kept in Recent and still returned; only the log write is
            // skipped.
            if (_windowCount >= MaxPerMinute)
            {
                Suppressed++;
                _suppressedSinceLast++;
                log = false;
                suppressedBefore = 0;
            }
            else
            {
                _windowCount++;
                Logged++;
                // The count of suppressed entries is carried into the next logged entry and then
                // starts again from zero.
                suppressedBefore = _suppressedSinceLast;
                _suppressedSinceLast = 0;
                log = true;
            }
        }

        if (log)
        {
            // Runs outside the lock, so a slow log writer does not hold Sync.
            _log?.Write(ToLog(item, suppressedBefore));
        }

        return item;
    }

    /// <summary>Die langsamsten Vorgänge der letzten Stunde, größte zuerst.</summary>
    public static List<SlowOperation> Slowest(int count, DateTime? nowUtc = null)
    {
        lock (Sync)
        {
            Trim(nowUtc ?? DateTime.UtcNow);
            // A count of zero or less returns an empty list.
            return Recent.OrderByDescending(o => o.TotalMs).Take(count).ToList();
        }
    }

    /// <summary>Anzahl der langsamen Vorgänge der letzten Stunde.</summary>
    public static int LastHourCount(DateTime? nowUtc = null)
    {
        lock (Sync)
        {
            Trim(nowUtc ?? DateTime.UtcNow);
            return Recent.Count;
        }
    }

    /// <summary>Entfernt Einträge älter als eine Stunde und deckelt die Liste.</summary>
    private static void Trim(DateTime nowUtc)
    {
        var cutoff = nowUtc.AddHours(-1);
        Recent.RemoveAll(o => o.TimeUtc < cutoff);
        if (Recent.Count <= KeepMax)
        {
            return;
        }

        // Above KeepMax, the slowest entries survive and time order is then restored. With 520
        // entries in the hour, the 20 fastest are dropped.
        Recent.Sort((a, b) => b.TotalMs.CompareTo(a.TotalMs));
        Recent.RemoveRange(KeepMax, Recent.Count - KeepMax);
        Recent.Sort((a, b) => a.TimeUtc.CompareTo(b.TimeUtc));
    }

    /// <summary>Ermittelt die Ursache und lässt den nicht gemessenen Rest sichtbar.</summary>
    public static string CauseOf(IReadOnlyList<StepTime> steps, double totalMs, out double unmeasuredMs)
    {
        // Step names must be unique, or ToDictionary throws.
        var byName = steps.ToDictionary(s => s.Step, s => s.Ms, StringComparer.Ordinal);

        string cause = Unmeasured;
        double causeMs = 0;
        double accounted = 0;

        foreach (var step in steps)
        {
            double own = step.Ms;

            // Eingehüllte Schritte gehören nicht zum eigenen Anteil.
            if (Contains.TryGetValue(step.Step, out var inside))
            {
                // Only children that were actually measured are subtracted.
                var nested = inside.Where(byName.ContainsKey).ToList();
                foreach (var child in nested)
                {
                    // Steckt das Kind schon in einem anderen eingehüllten Schritt, ist es
                    // mit diesem abgezogen.
                    bool mediated = nested.Any(o => o != child
                        && Contains.TryGetValue(o, out var under) && under.Contains(child));
                    if (!mediated)
                    {
                        own -= byName[child];
                    }
                }
            }

            // Overlapping children can add up to more than the parent, so the own share is floored
            // at zero.
            own = Math.Max(0, own);
            accounted += own;

            // The comparison is strict, so on a tie the earlier step in the list stays the cause.
            // With no steps, the cause stays Unmeasured.
            if (own > causeMs)
            {
                causeMs = own;
                cause = step.Step;
            }
        }

        // Gemessene Zeiten können den Gesamtwert überschreiten, wenn Läufe parallel
        // stattfanden; der Rest wird dann nicht negativ.
        unmeasuredMs = Math.Round(Math.Max(0, totalMs - accounted), 1);

        // Hat der nicht gemessene Rest den größten Anteil, ist die Ursache nicht gefunden.
        if (unmeasuredMs > causeMs)
        {
            return Unmeasured;
        }

        return cause;
    }

    /// <summary>Lesbarer Vorgangsname für den Bericht.</summary>
    public static string Text(Step operation) => operation switch
    {
        Step.CbfsCreate => "Anlegen",
        Step.CbfsOpen => "Öffnen",
        Step.CbfsRead => "Lesen",
        Step.CbfsWrite => "Schreiben",
        Step.CbfsClose => "Schließen",
        Step.CbfsEnumerate => "Ordner auflisten",
        Step.CbfsRename => "Umbenennen/Verschieben",
        Step.CbfsCanDelete => "Löschen prüfen",
        Step.CbfsDelete => "Löschen",
        Step.CbfsSetInfo => "Größe/Attribute setzen",
        Step.CbfsGetInfo => "Dateiinfo",
        Step.CbfsFlush => "Puffer schreiben",
        _ => Steps.Name(operation)
    };

    /// <summary>Millisekunden in deutscher Schreibweise, knapp.</summary>
    public static string Format(double ms) => ms < 10
        ? ms.ToString("0.#", GermanCulture) + " ms"
        : ms.ToString("#,0", GermanCulture) + " ms";

    /// <summary>
    /// Uses binary steps of 1024: 1,572,864 bytes gives "1,5 MB".
    /// </summary>
    private static string Bytes(long b) => b switch
    {
        >= 1073741824L => (b / 1073741824.0).ToString("0.0", GermanCulture) + " GB",
        >= 1048576L => (b / 1048576.0).ToString("0.0", GermanCulture) + " MB",
        >= 1024L => (b / 1024.0).ToString("0.0", GermanCulture) + " KB",
        _ => b + " Bytes"
    };
    /// <summary>
    /// Clears the history, the window and the counters; the threshold and the log stay set.
    /// </summary>
    internal static void Reset()
    {
        lock (Sync)
        {
            Recent.Clear();
            _windowStart = 0;
            _windowCount = 0;
            _suppressedSinceLast = 0;
            Detected = Logged = Suppressed = 0;
        }
    }
    internal static LogEntry ToLog(SlowOperation op, int suppressedBefore)
    {
        // A negative Size, including the default -1, leaves the size out of the message.
        var size = op.Size >= 0 ? $", Größe {Bytes(op.Size)}" : "";
        var suppressed = suppressedBefore > 0
            ? $" Seit dem letzten Eintrag {suppressedBefore} weitere langsame Vorgänge nur gezählt " +
              $"(höchstens {MaxPerMinute} Einträge je Minute)."
            : "";

        return new LogEntry
        {
            Category = LogCategory.Performance,
            Severity = LogSeverity.Warning,
            Operation = "Langsamer Vorgang",
            Result = op.OperationText + " " + Format(op.TotalMs),
            DriveLetter = op.Drive == char.MinValue ? null : op.Drive.ToString(),
            CorrelationId = op.CorrelationId,
            DurationMs = (long)op.TotalMs,
            LocalPath = op.Path,
            Message =
                $"{op.OperationText} dauerte {Format(op.TotalMs)} (Schwellwert {ThresholdMs} ms){size}. " +
                $"Teilzeiten: {op.StepsText}. " +
                "Teilzeiten können sich überschneiden (z. B. enthält sqlite.journal den Commit); " +
                "die Ursache ist der größte eigene Anteil." +
                suppressed
        };
    }

    /// <summary>
    /// Upper bound on the entries held for the last hour.
    /// </summary>
    const int KeepMax = 500;
    private static readonly CultureInfo GermanCulture = CultureInfo.GetCultureInfo("de-DE");
}
