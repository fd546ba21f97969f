/*
 * Estimates, before logoff, how long the open transfers will take and decides whether to wait for
 * them. Plan reads the pending count and bytes plus the measured upload rate, builds the estimate
 * and the display text, and sets Wait. RunAsync then takes that plan, returns at once when nothing
 * is pending or waiting is off, and otherwise drains for up to the limit. Describe turns the
 * resulting outcome into log text.
 */
using System.Diagnostics;
using System.Globalization;

namespace LorvaLin.Drive.Agent.Session;

/// <summary>
/// Plan für die offenen Transfers vor der Abmeldung: Anzahl, Bytes, geschätzte Dauer,
/// ob gewartet wird, und der Anzeigetext.
/// </summary>
public sealed record LogoffPlan(
    int Count,
    long Bytes,
    TimeSpan Estimate,
    bool Wait,
    string BlockReason);

/// <summary>
/// Schätzt vor der Abmeldung die Dauer der offenen Transfers und wartet, wenn die Schätzung
/// innerhalb der Grenze liegt.
/// </summary>
public sealed class LogoffCoordinator
{
    /// <summary>
    /// Callbacks are read on each Plan or RunAsync call, so every plan reflects the current queue
    /// and rate.
    /// </summary>
    private readonly Func<(int Count, long Bytes)> _pending;
    private readonly Func<double> _bytesPerSecond;
    private readonly Func<TimeSpan, CancellationToken, Task<bool>> _drain;
    private readonly TimeSpan _limit;

    /// <summary>
    /// Fixed extra cost per file, added to the byte-based time so many small files still yield a
    /// noticeable estimate.
    /// </summary>
    public static readonly TimeSpan PerFile = TimeSpan.FromMilliseconds(300);

    public const double DefaultBytesPerSecond = 1_048_576.0; // konservativ: 1 MiB/s, falls noch keine Messung vorliegt

    public LogoffCoordinator(
        Func<(int Count, long Bytes)> pending,
        Func<double> bytesPerSecond,
        Func<TimeSpan, CancellationToken, Task<bool>> drain,
        TimeSpan limit)
    {
        _pending = pending;
        _bytesPerSecond = bytesPerSecond;
        _drain = drain;
        _limit = limit;
    }

    public TimeSpan Limit => _limit;

    public LogoffPlan Plan()
    {
        // Pending state is read once, so count, bytes, estimate and text in one plan always belong
        // together.
        var (count, bytes) = _pending();
        var rate = _bytesPerSecond();
        // A rate of zero or below means no measurement yet; the estimate then falls back to 1
        // MiB/s.
        if (rate <= 0) rate = DefaultBytesPerSecond;

        // Example: 10 files with 5,242,880 bytes and no measured rate give 5 s of transfer plus 10
        // × 300 ms, so 8 s.
        var estimate = TimeSpan.FromSeconds(bytes / rate) + PerFile * count;
        var german = CultureInfo.GetCultureInfo("de-DE");
        // The size is bytes divided by 1,048,576 in German format, e.g. 5,242,880 bytes show as
        // "5,0 MB".
        var text = string.Format(german, "LorvaLin lädt noch {0} {1} hoch ({2:N1} MB)",
            count, count == 1 ? "Datei" : "Dateien", bytes / DefaultBytesPerSecond);
        // Waiting needs open files, a positive limit and an estimate within it; a zero limit
        // therefore turns waiting off entirely.
        return new LogoffPlan(count, bytes, estimate, count > 0 && _limit > TimeSpan.Zero && estimate <= _limit, text);
    }

    public async Task<(LogoffOutcome Outcome, TimeSpan Waited)> RunAsync(LogoffPlan plan, CancellationToken ct)
    {
        // The plan is not rechecked here, so the outcome follows the counts from when Plan ran.
        if (plan.Count == 0) return (LogoffOutcome.NothingPending, TimeSpan.Zero);
        if (!plan.Wait) return (LogoffOutcome.ClosedWithRest, TimeSpan.Zero);
        var stopwatch = Stopwatch.StartNew();
        // The drain gets the full limit, not the estimate; false from it is reported as TimedOut,
        // and Waited is the measured elapsed time.
        var finished = await _drain(_limit, ct).ConfigureAwait(false);
        return (finished ? LogoffOutcome.Finished : LogoffOutcome.TimedOut, stopwatch.Elapsed);
    }

    /// <summary>
    /// The default arm covers NothingPending and any other value.
    /// </summary>
    public static string Describe(LogoffOutcome outcome) => outcome switch
    {
        LogoffOutcome.Finished => "fertig",
        LogoffOutcome.TimedOut => "Zeit abgelaufen",
        LogoffOutcome.ClosedWithRest => "nicht aufgehalten, Rest folgt beim nächsten Start",
        _ => "nichts offen",
    };
}
