/*
 * Times named steps of an operation and lock holds, feeding the step.duration histogram and a
 * per-thread operation context. A thread opens an operation with BeginOperation, wraps steps in
 * Start/End (or Record for ticks it measured itself), reads the total with EndOperation and closes
 * with Finish. Finish bumps the context generation, so late step reports are no longer charged.
 * Lock and BeginHold/EndHold measure how long a holder keeps a monitor, recording into per-holder
 * counters, a log-scale tick histogram and a ring of holds of one millisecond or more that
 * LongestHoldBetween searches. A Start value of 0 means "not measuring" throughout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace LorvaLin.Drive.Core.Telemetry;

/// <summary>
/// Messung der Schritte im Datenpfad: eine Bedieneraktion wird in benannte Schritte gegliedert, deren Dauer
/// in der Messreihe »step.duration« und im Kontext des laufenden Vorgangs (<see cref="StepContext"/>) verbucht wird.
/// <para>Zusätzlich wird die Haltezeit der Sperre des Namensraums je Halter geführt (<see cref="HoldStats"/>);
/// lange Haltezeiten landen in einem Ringpuffer (<see cref="LongestHoldBetween"/>).</para>
/// </summary>
public static class Steps
{
    public const int Count = 34;

    public const int HolderCount = 22;

    /// <summary>
    /// Position i names the Step value whose integer is i, so the order has to match that enum.
    /// Count is its length of 34.
    /// </summary>
    private static readonly string[] Names =
    [
        "cbfs.create", "cbfs.open", "cbfs.read", "cbfs.write", "cbfs.close", "cbfs.enumerate",
        "cbfs.rename", "cbfs.candelete", "cbfs.delete", "cbfs.setinfo", "cbfs.getinfo", "cbfs.flush",
        "cache.lookup", "cache.load", "cache.write", "cache.evict", "dircache.load",
        "sqlite.journal", "sqlite.commit", "sqlite.query", "lock.wait",
        "http.graph", "http.rest", "http.content", "http.slot_wait", "token",
        "safesave.detect", "delta.process", "conflict.check", "upload.chunk",
        "lock.hold", "refresh.query", "refresh.diff", "refresh.apply",
    ];

    /// <summary>
    /// Indexed by (int)LockHolder in the same way; HolderCount is its 22 entries.
    /// </summary>
    private static readonly string[] HolderNames =
    [
        "other", "ns.lookup", "ns.enumerate", "ns.handle", "ns.create", "ns.rename", "ns.delete",
        "ns.write", "ns.rollback", "queue.scan", "queue.update", "queue.synced", "queue.sweep",
        "file.handle", "dircache.listing", "scope.load", "mount", "activity", "notices", "token",
        "cache.index", "dircache.store",
    ];

    /// <summary>
    /// The tag arrays are built once per holder and per step, so each Record reuses them instead of
    /// building tags on every call.
    /// </summary>
    private static readonly KeyValuePair<string, object>[][] HoldTags = HolderNames
        .Select(h => new KeyValuePair<string, object>[] { new("step", "lock.hold"), new("holder", h) })
        .ToArray();

    private static readonly KeyValuePair<string, object>[] Tags =
        Names.Select(n => new KeyValuePair<string, object>("step", n)).ToArray();

    /// <summary>
    /// Bucket bounds in milliseconds, from 0.05 ms up to 30 s.
    /// </summary>
    private static readonly InstrumentAdvice<double> Advice = new() { HistogramBucketBoundaries = [.. new[] { 0.05, 0.1, 0.25, 0.5, 1, 2.5, 5, 10, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000, 30000 }] };

    public static readonly Histogram<double> Duration = Telemetry.Meter.CreateHistogram<double>(
        "step.duration", "ms", "Dauer eines Schritts im Datenpfad (Tag step)", advice: Advice);

    /// <summary>
    /// Read only when a timer, hold, lock scope or operation begins, so switching it off does not
    /// affect measurements that have already started.
    /// </summary>
    public static volatile bool Enabled = true;

    /// <summary>
    /// With four sub-steps per power of two, every value of 7·2^37 ticks or more ends up in the
    /// last of the 160 buckets.
    /// </summary>
    private const int HoldBuckets = 160;
    /// <summary>
    /// Once more than 1024 long holds have been added, older entries are overwritten.
    /// </summary>
    private const int RingSize = 1024;

    public static long LockWaitCount, LockWaitTicks;
    public static long CommitCount, CommitTicks;

    /// <summary>
    /// Each thread keeps and reuses its own StepContext. t_journalTicks sums only that thread's
    /// SqliteJournal time, and LockScope reads it before and after a hold.
    /// </summary>
    [ThreadStatic] private static StepContext? t_context;
    [ThreadStatic] private static long t_journalTicks;

    /// <summary>
    /// An ever-increasing write counter that AddToRing masks to a non-negative value before
    /// choosing a slot.
    /// </summary>
    private static int _ringPos;

    private static readonly long[] HoldCount = new long[HolderCount];
    private static readonly long[] HoldTicks = new long[HolderCount];
    private static readonly long[] HoldJournal = new long[HolderCount];
    private static readonly long[] HoldMax = new long[HolderCount];
    /// <summary>
    /// A flat array with HoldBuckets entries per holder: holder i's bucket k is at index i *
    /// HoldBuckets + k.
    /// </summary>
    private static readonly long[] HoldHistogram = new long[HolderCount * HoldBuckets];

    // Haltezeiten ab einer Millisekunde kommen in den Ringpuffer.
    private static readonly long RingThreshold = Stopwatch.Frequency / 1000;

    /// <summary>
    /// An array of structs, so AddToRing writes the fields in place. A slot whose End is 0 is
    /// empty.
    /// </summary>
    private static readonly HoldRecord[] Ring = new HoldRecord[RingSize];

    /// <summary>Der laufende Vorgang des aufrufenden Threads, oder <c>null</c>, wenn keiner läuft.</summary>
    public static StepContext? Current
    {
        get
        {
            // Start is 0 both before the first BeginOperation and after Finish, so both cases
            // report no operation.
            var context = t_context;
            if (context == null || context.Start == 0)
                return null;
            return context;
        }
    }

    public static StepTimer Start()
    {
        // A default timer has Start 0, which Continue and End treat as nothing to record.
        if (!Enabled)
            return default;

        var context = t_context;
        // Without an active operation, the step still reaches the histogram but is charged to no
        // context.
        if (context == null || !context.Active)
            return new StepTimer(Stopwatch.GetTimestamp(), null, 0);

        // The generation is captured now. If Finish runs before End, Record sees a different
        // generation and drops the context share.
        return new StepTimer(Stopwatch.GetTimestamp(), context, context.Generation);
    }

    public static StepTimer Continue(in StepTimer timer)
    {
        // Restarts the clock for the next step while keeping the same context and generation, so
        // the step only counts toward the operation that was current at Start.
        if (timer.Start != 0)
        {
            return new StepTimer(Stopwatch.GetTimestamp(), timer.Context, timer.Generation);
        }
        return default;
    }

    public static void End(Step step, in StepTimer timer)
    {
        if (timer.Start == 0)
            return;
        Record(step, Stopwatch.GetTimestamp() - timer.Start, timer.Context, timer.Generation);
    }

    /// <summary>
    /// Eine bereits gemessene Schrittzeit nachmelden; sie wird dem laufenden Vorgang des aufrufenden Threads
    /// zugerechnet, sofern einer aktiv ist.
    /// </summary>
    public static void Record(Step step, long ticks)
    {
        if (!Enabled)
            return;
        var context = t_context;
        if (context != null && context.Active)
        {
            Record(step, ticks, context, context.Generation);
        }
        else
        {
            Record(step, ticks, null, 0);
        }
    }

    private static void Record(Step step, long ticks, StepContext? context, int generation)
    {
        // The histogram is recorded whether or not a context applies.
        if (Duration.Enabled)
            Duration.Record(Telemetry.Ms(ticks), Tags[(int)step]);

        switch (step)
        {
            case Step.SqliteJournal:
                // Only the reporting thread's own sum grows. LockScope takes the difference of
                // this sum to find the journal time spent while holding the lock.
                t_journalTicks += ticks;
                break;
            case Step.LockWait:
                Interlocked.Increment(ref LockWaitCount);
                Interlocked.Add(ref LockWaitTicks, ticks);
                break;
            case Step.SqliteCommit:
                Interlocked.Increment(ref CommitCount);
                Interlocked.Add(ref CommitTicks, ticks);
                break;
        }

        // Vorgang bereits abgeschlossen oder ein neuer begonnen: nicht mehr zurechnen.
        if (context == null || Volatile.Read(in context.Generation) != generation)
            return;

        // On the thread that owns the context, AddLocal is used; a report arriving from any other
        // thread goes through Add.
        if (ReferenceEquals(context, t_context))
            context.AddLocal(step, ticks);
        else
            context.Add(step, ticks);
    }

    public static StepContext BeginOperation(Step operation, char drive)
    {
        // The context object is created once per thread and reused. Every field is reset here:
        // Size to -1 and Correlation to Guid.Empty, which Annotate treats as unset.
        var context = t_context ?? (t_context = new StepContext());
        context.Operation = operation;
        context.Drive = drive;
        context.Size = -1;
        context.Correlation = Guid.Empty;
        // Active follows Enabled at the moment the operation begins, so turning Enabled on midway
        // does not start charging this operation.
        context.Active = Enabled;
        // A nonzero Start is what Current, Annotate and EndOperation take as a running operation.
        context.Start = Stopwatch.GetTimestamp();
        return context;
    }

    /// <summary>Liefert die Dauer des laufenden Vorgangs und meldet sie in der Messreihe.</summary>
    public static long EndOperation(out StepContext context)
    {
        context = t_context;
        // With no operation, or after Finish, this returns 0 ticks, and the out context can be
        // null.
        if (context == null || context.Start == 0)
        {
            return 0;
        }
        // The context is not reset here, so Current keeps returning it until Finish. Example: with
        // a frequency of 10 000 000, 50 000 000 elapsed ticks are recorded as 5000 ms under the
        // operation's step name.
        var ticks = Stopwatch.GetTimestamp() - context.Start;
        if (context.Active && Duration.Enabled)
        {
            Duration.Record(Telemetry.Ms(ticks), Tags[(int)context.Operation]);
        }
        return ticks;
    }

    /// <summary>Schließt den Vorgang ab; spätere Meldungen laufender Schritte werden nicht mehr zugerechnet.</summary>
    public static void Finish(StepContext context)
    {
        // The generation is bumped first, so a Record running at the same time on another thread
        // with the old generation sees the mismatch and skips charging.
        Interlocked.Increment(ref context.Generation);
        context.Active = false;
        context.Start = 0;
        context.Clear();
    }

    /// <summary>Setzt die Größe und die Korrelation-Kennung am laufenden Vorgang.</summary>
    public static void Annotate(long size, Guid correlation)
    {
        var context = t_context;
        if (context == null || context.Start == 0)
            return;

        // A negative size or Guid.Empty keeps the earlier value, so separate calls can set the
        // size and the correlation independently.
        if (size >= 0)
            context.Size = size;
        if (correlation != Guid.Empty)
            context.Correlation = correlation;
    }

    public static LockScope Lock(object gate, LockHolder holder, int testDelayMs = 0)
    {
        // Die Testverzögerung gilt nur innerhalb eines Vorgangs.
        if (testDelayMs > 0 && Current is null)
            testDelayMs = 0;

        // Checked before entering. Monitor is reentrant, so a gate this thread already holds is
        // entered again; it then only needs a matching Exit and gets no hold timing.
        var nested = Monitor.IsEntered(gate);
        // A free lock is taken without running a timer, so no wait is recorded. With a test delay,
        // TryEnter is skipped and the timed path is forced, so the sleep plus any real wait shows
        // up as lock.wait.
        var taken = testDelayMs <= 0 && Monitor.TryEnter(gate);
        if (!taken)
        {
            var timer = Start();
            if (testDelayMs > 0)
                Thread.Sleep(testDelayMs);
            Monitor.Enter(gate);
            // Wartezeit auf die Sperre des Namensraums
            End(Step.LockWait, in timer);
        }
        // The returned scope must be disposed once to release the monitor entered above.
        return Held(gate, holder, nested);
    }

    private static LockScope Held(object gate, LockHolder holder, bool nested)
    {
        // Verschachtelte Sperren werden nicht gemessen, nur wieder freigegeben.
        if (nested || !Enabled)
        {
            return new LockScope(gate, holder, 0, 0);
        }
        // Stores the hold start and this thread's journal sum at entry; Dispose subtracts this sum
        // to get the journal time inside the hold.
        return new LockScope(gate, holder, Stopwatch.GetTimestamp(), t_journalTicks);
    }

    public static HoldTimer BeginHold(LockHolder holder) =>
        Enabled ? new HoldTimer(holder, Stopwatch.GetTimestamp()) : default;

    public static void EndHold(in HoldTimer hold)
    {
        if (hold.Start != 0)
        {
            // Holds timed this way carry no journal time and go through RecordHold's own ring
            // check.
            RecordHold(hold.Holder, hold.Start, Stopwatch.GetTimestamp(), 0, ring: true);
        }
    }

    public static ValueTask WaitAsync(SemaphoreSlim semaphore,
        CancellationToken ct = default) => WaitAsync(semaphore, Step.HttpSlotWait, ct);

    public static ValueTask WaitAsync(SemaphoreSlim semaphore, Step step,
        CancellationToken ct = default)
    {
        // A zero timeout takes a free slot without blocking. Only a real wait is timed.
        if (semaphore.Wait(0, CancellationToken.None))
        {
            // Freier Platz: keine Wartezeit zu melden.
            return ValueTask.CompletedTask;
        }

        static async ValueTask Awaited(SemaphoreSlim semaphore, Step step, CancellationToken ct)
        {
            var timer = Start();
            // If ct is cancelled, the wait throws before End runs, so a cancelled wait is not
            // recorded.
            await semaphore.WaitAsync(ct).ConfigureAwait(false);
            End(step, in timer);
        }

        return Awaited(semaphore, step, ct);
    }

    private static void RecordHold(LockHolder holder, long start, long end, long journalTicks, bool ring)
    {
        var ticks = end - start;
        var i = (int)holder;

        if (Duration.Enabled)
            Duration.Record(Telemetry.Ms(ticks), HoldTags[i]);

        // Each counter is updated on its own, so a reader can see a count and a tick sum from
        // slightly different moments.
        Interlocked.Increment(ref HoldCount[i]);
        Interlocked.Add(ref HoldTicks[i], ticks);
        if (journalTicks > 0)
            Interlocked.Add(ref HoldJournal[i], journalTicks);

        // A lock-free maximum: the compare-exchange is retried until either ticks is stored or
        // another thread has stored a value at least as large. Example: max is 5, this hold has 9
        // ticks, and another thread writes 12 first; observed becomes 12, and the loop ends
        // because 9 > 12 fails.
        for (var current = Volatile.Read(in HoldMax[i]); ticks > current;)
        {
            var observed = Interlocked.CompareExchange(ref HoldMax[i], ticks, current);
            if (observed == current)
                break;
            current = observed;
        }

        Interlocked.Increment(ref HoldHistogram[i * HoldBuckets + Bucket(ticks)]);

        // LockScope passes ring: false because it has already written its own ring entry before
        // releasing the monitor.
        if (ring && ticks >= RingThreshold)
            AddToRing(holder, start, end, journalTicks);
    }

    private static void AddToRing(LockHolder holder, long start, long end, long journalTicks)
    {
        // Masking with int.MaxValue keeps the index non-negative after the counter wraps. The
        // first write goes to slot 1.
        var slot = (Interlocked.Increment(ref _ringPos) & int.MaxValue) % RingSize;
        // The fields are written one at a time without a lock, so a concurrent reader can see a
        // slot that is only partly rewritten.
        ref var record = ref Ring[slot];
        record.Holder = holder;
        record.Thread = Environment.CurrentManagedThreadId;
        record.Journal = journalTicks;
        record.Start = start;
        record.End = end;
    }

    /// <summary>
    /// Längste Haltezeit eines anderen Threads im Ringpuffer, die sich mit dem Zeitraum
    /// <paramref name="from"/> bis <paramref name="to"/> überschneidet.
    /// </summary>
    public static HoldInfo? LongestHoldBetween(long from, long to, int excludeThread)
    {
        HoldRecord best = default;
        for (var i = 0; i < RingSize; i++)
        {
            ref readonly var record = ref Ring[i];
            // Empty slots and the caller's own thread are skipped.
            if (record.End == 0 || record.Thread == excludeThread)
                continue;
            // The overlap test uses open bounds: a hold that ends exactly at from, or starts
            // exactly at to, does not count.
            if (record.End <= from || record.Start >= to)
                continue;
            // A slot caught mid-rewrite can pair an End from one hold with a Start from another.
            // Any record whose End comes before its Start is dropped.
            if (record.End < record.Start)
                continue;
            // best starts as default with a span of 0, so only holds with a positive duration can
            // be chosen.
            if (record.End - record.Start > best.End - best.Start)
                best = record;
        }

        // If End is still 0, no record matched.
        return best.End == 0
            ? null
            : new HoldInfo(
                Holder: HolderName(best.Holder),
                Ms: Math.Round(Telemetry.Ms(best.End - best.Start), 1),
                JournalMs: Math.Round(Telemetry.Ms(best.Journal), 1));
    }

    public static List<LockHoldStat> HoldStats()
    {
        var result = new List<LockHoldStat>();
        for (var i = 0; i < HolderCount; i++)
        {
            var count = Interlocked.Read(in HoldCount[i]);
            if (count == 0)
                continue;

            // p99 aus dem Histogramm: obere Grenze des Buckets, in dem 99 % erreicht sind.
            var target = (long)Math.Ceiling(count * 0.99);
            // Example: a count of 200 gives a target of 198. The first bucket where the running
            // sum reaches 198 supplies its upper bound as p99.
            var cumulative = 0L;
            var p99 = 0L;
            for (var bucket = 0; bucket < HoldBuckets; bucket++)
            {
                cumulative += Interlocked.Read(in HoldHistogram[i * HoldBuckets + bucket]);
                if (cumulative >= target)
                {
                    p99 = BucketUpper(bucket);
                    break;
                }
            }

            // p99 is capped at max because a bucket's upper bound can exceed the longest hold
            // actually seen.
            var max = Interlocked.Read(in HoldMax[i]);
            result.Add(new LockHoldStat(
                Holder: HolderNames[i],
                Count: count,
                MeanMs: Math.Round(Telemetry.Ms(Interlocked.Read(in HoldTicks[i])) / count, 3),
                P99Ms: Math.Round(Telemetry.Ms(Math.Min(p99, max)), 3),
                MaxMs: Math.Round(Telemetry.Ms(max), 3),
                JournalMs: Math.Round(Telemetry.Ms(Interlocked.Read(in HoldJournal[i])), 1)));
        }
        // Sorted so the busiest holders come first.
        result.Sort((a, b) => b.Count.CompareTo(a.Count));
        return result;
    }

    /// <summary>
    /// Clears only the hold statistics and the ring. The LockWait and Commit totals and the ring
    /// position are kept.
    /// </summary>
    public static void ResetHolds()
    {
        Array.Clear(HoldCount);
        Array.Clear(HoldTicks);
        Array.Clear(HoldJournal);
        Array.Clear(HoldMax);
        Array.Clear(HoldHistogram);
        Array.Clear(Ring);
    }

    public static string Name(Step step) => Names[(int)step];
    public static string HolderName(LockHolder holder) => HolderNames[(int)holder];

    /// <summary>Bucket eines Tickwerts: je Zweierpotenz vier Unterstufen, darunter die Werte 0 bis 3 einzeln.</summary>
    private static int Bucket(long ticks)
    {
        // Values 0 to 3 get buckets 0 to 3 directly, and negative ticks go to bucket 0.
        if (ticks < 4)
            return (int)Math.Max(0, ticks);

        // b is the index of the highest set bit, and sub is the two bits just below it. Example:
        // ticks 10 (binary 1010) gives b 3, sub 1 and bucket 13; ticks 4 gives b 2, sub 0 and
        // bucket 8.
        var b = 63 - BitOperations.LeadingZeroCount((ulong)ticks);
        var shift = b - 2;
        var sub = (int)(ticks >> shift & 3);
        return Math.Min(HoldBuckets - 1, b * 4 + sub);
    }

    /// <summary>Obere Grenze eines Buckets in Ticks.</summary>
    private static long BucketUpper(int bucket)
    {
        if (bucket < 4)
            return bucket + 1;
        var b = bucket / 4;
        var sub = bucket % 4;
        // Returns an exclusive upper bound. Example: bucket 13 gives b 3, sub 1 and (4+1+1)<<1 =
        // 12, and bucket 13 holds ticks 10 and 11.
        return (4L + sub + 1) << (b - 2);
    }

    public readonly struct LockScope : IDisposable
    {
        private readonly object _gate;
        private readonly LockHolder _holder;
        private readonly long _start;
        private readonly long _journal;

        public LockScope(object gate, LockHolder holder, long start, long journal)
        {
            _gate = gate;
            _holder = holder;
            _start = start;
            _journal = journal;
        }

        public void Dispose()
        {
            // A nested or disabled scope only releases the monitor.
            if (_start == 0)
            {
                Monitor.Exit(_gate);
                return;
            }

            var end = Stopwatch.GetTimestamp();
            // The journal time this thread recorded while holding the lock.
            var journal = t_journalTicks - _journal;
            // The ring entry is written while the monitor is still held. The counters and
            // histogram are updated after Exit, so they do not lengthen how long waiters stay
            // blocked.
            if (end - _start >= RingThreshold)
                AddToRing(_holder, _start, end, journal);
            Monitor.Exit(_gate);
            RecordHold(_holder, _start, end, journal, ring: false);
        }
    }

    public readonly struct HoldTimer
    {
        internal readonly LockHolder Holder;
        internal readonly long Start;

        public HoldTimer(LockHolder holder, long start)
        {
            Holder = holder;
            Start = start;
        }
    }

    public readonly record struct HoldInfo(string Holder, double Ms, double JournalMs);

    /// <summary>
    /// Start and End are Stopwatch timestamps, and Journal is in ticks.
    /// </summary>
    private struct HoldRecord
    {
        public long Start;
        public long End;
        public long Journal;
        public int Thread;
        public LockHolder Holder;
    }
}
