/*
 * Hands out upload slots shared by every process on the machine, with one named mutex per slot.
 * AcquireAsync posts a request to a queue and awaits a slot index from the background thread in
 * Run. Run serves pending requests in arrival order, waits on the free mutexes and answers -1 when
 * the caller should use the local semaphore instead. Disposing a server lease posts a release
 * request back to the same thread. Mode, the fallback start time and the permanent flag are set by
 * the thread and read by AcquireAsync to skip the queue while in fallback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ELNERIA.Transfer;

/// <summary>Serverweites, sitzungsübergreifendes Upload-Budget.</summary>
/// <remarks>
/// Alle Slot-<see cref="Mutex"/>e gehören einem eigenen Hintergrundthread, weil die Eigentümerschaft
/// an einen Thread gebunden ist. Lässt sich das Budget nicht anlegen oder bleibt es länger als die
/// Wartegrenze vollständig belegt, gilt ein fester lokaler Anteil je Sitzung.
/// </remarks>
public sealed class ServerBudget : ITransferBudget, IDisposable
{
    public const string DefaultNamePrefix = "Global\\ELNERIA.Transfer.Budget.Slot.";

    /// <summary>
    /// Pause after a temporary fallback; once it has passed, the next acquire request switches back
    /// to Server mode in Handle.
    /// </summary>
    private static readonly TimeSpan RetryServerAfter = TimeSpan.FromMinutes(5);
    private readonly string _prefix;
    private readonly int _slots;
    private readonly TimeSpan _waitLimit;
    private readonly Action<string>? _warn;
    private readonly SemaphoreSlim _fallback;
    private readonly Thread _thread;
    private readonly BlockingCollection<Request> _requests = new();
    private volatile BudgetMode _mode = BudgetMode.Server;
    private DateTime _fallbackSinceUtc;
    private bool _permanentFallback;

    public ServerBudget(int slots, int fallbackParallel, TimeSpan waitLimit, Action<string>? warn = null,
                        string namePrefix = DefaultNamePrefix)
    {
        _slots = Math.Clamp(slots, 1, 64);
        _waitLimit = waitLimit;
        _warn = warn;
        _prefix = namePrefix;
        _fallback = new SemaphoreSlim(Math.Max(1, fallbackParallel), Math.Max(1, fallbackParallel));
        _thread = new Thread(Run) { IsBackground = true, Name = "ELNERIA.Transfer.ServerBudget" };
        _thread.Start();
    }

    public BudgetMode Mode => _mode;

    public async ValueTask<IDisposable> AcquireAsync(CancellationToken ct)
    {
        // Short path: in permanent fallback, or in temporary fallback younger than five minutes,
        // the queue and thread are bypassed.
        if (_mode == BudgetMode.Fallback
            && (_permanentFallback || DateTime.UtcNow - _fallbackSinceUtc <= RetryServerAfter))
            return await FallbackAsync(ct).ConfigureAwait(false);

        var acquire = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = ct.Register(() => acquire.TrySetCanceled(ct));
        _requests.Add(new Request(acquire, -1, ct));
        int slot = await acquire.Task.ConfigureAwait(false);
        // -1 is the thread's answer for fallback mode or shutdown.
        if (slot < 0)
            return await FallbackAsync(ct).ConfigureAwait(false);
        return new Lease(() =>
        {
            // The release goes through the queue because only the owning thread may call
            // ReleaseMutex; after Dispose the queue rejects adds.
            try { _requests.Add(new Request(null, slot, CancellationToken.None)); }
            catch (InvalidOperationException) { /* Budget bereits beendet */ }
        });
    }

    private async Task<IDisposable> FallbackAsync(CancellationToken ct)
    {
        await _fallback.WaitAsync(ct).ConfigureAwait(false);
        return new Lease(() => _fallback.Release());
    }

    private void Run()
    {
        var mutexes = new Mutex[_slots];
        var owned = new bool[_slots];
        var pending = new LinkedList<Request>();
        try
        {
            if (!Open(mutexes))
                SwitchToFallback("Das serverweite Upload-Budget ist nicht verfügbar (Mutex nicht anlegbar); "
                                 + "es gilt der feste Anteil je Sitzung.", permanent: true);

            while (!_requests.IsCompleted)
            {
                if (pending.Count == 0)
                {
                    // Blocks only while nothing is pending; returns false once the queue is
                    // completed and empty, which ends the loop.
                    if (!_requests.TryTake(out var first, Timeout.Infinite)) break;
                    Handle(first, pending, mutexes, owned);
                }
                while (_requests.TryTake(out var item)) Handle(item, pending, mutexes, owned);
                if (pending.Count == 0) continue;
                // Only the head request is served per pass: in fallback it gets -1, and a
                // cancelled head is dropped so it cannot block those behind it.
                if (_mode == BudgetMode.Fallback || pending.First!.Value.Ct.IsCancellationRequested)
                {
                    var waiting = pending.First!.Value;
                    pending.RemoveFirst();
                    if (waiting.Ct.IsCancellationRequested) waiting.Acquire!.TrySetCanceled(waiting.Ct);
                    else waiting.Acquire!.TrySetResult(-1);
                    continue;
                }

                // Slots already held by this thread are excluded, since waiting on an owned mutex
                // would succeed again at once.
                int[] free = Enumerable.Range(0, _slots).Where(i => !owned[i] && mutexes[i] is not null).ToArray();
                int acquired = -1;
                if (free.Length > 0)
                {
                    try
                    {
                        // The 100 ms timeout keeps the loop checking for new releases and
                        // cancellations; WaitAny accepts at most 64 handles, matching the slot
                        // clamp in the constructor.
                        int index = WaitHandle.WaitAny(free.Select(i => (WaitHandle)mutexes[i]!).ToArray(),
                                                       millisecondsTimeout: 100);
                        if (index != WaitHandle.WaitTimeout) acquired = free[index];
                    }
                    catch (AbandonedMutexException e) when (e.MutexIndex >= 0)
                    {
                        acquired = free[e.MutexIndex];
                    }
                }
                else
                {
                    // Every opened slot is held by this process; only a queued release can free
                    // one, so the thread just sleeps briefly.
                    Thread.Sleep(100);
                }

                if (acquired >= 0)
                {
                    owned[acquired] = true;
                    var waiting = pending.First!.Value;
                    pending.RemoveFirst();
                    // Fails when the caller cancelled meanwhile; the slot is then returned at
                    // once.
                    if (!waiting.Acquire!.TrySetResult(acquired))
                    {
                        owned[acquired] = false;
                        mutexes[acquired].ReleaseMutex();
                    }
                }
                else if (DateTime.UtcNow - pending.First!.Value.QueuedUtc > _waitLimit)
                {
                    SwitchToFallback($"Das serverweite Upload-Budget war länger als {_waitLimit.TotalSeconds:N0} s "
                                     + "vollständig belegt; es gilt vorübergehend der feste Anteil je Sitzung.",
                                     permanent: false);
                }
            }
        }
        finally
        {
            // Runs on the owning thread, so held mutexes can still be released; leftover waiters
            // get -1 and fall back.
            for (int i = 0; i < _slots; i++)
            {
                if (owned[i])
                {
                    try { mutexes[i].ReleaseMutex(); } catch (ApplicationException) { /* bereits verworfen */ }
                }
                mutexes[i]?.Dispose();
            }
            foreach (var waiting in pending) waiting.Acquire!.TrySetResult(-1);
        }
    }

    private void Handle(Request request, LinkedList<Request> pending, Mutex[] mutexes, bool[] owned)
    {
        if (request.Acquire is not null)
        {
            if (_mode == BudgetMode.Fallback && !_permanentFallback
                && DateTime.UtcNow - _fallbackSinceUtc > RetryServerAfter)
            {
                _mode = BudgetMode.Server; // nach vorübergehender Überlast wird das Serverbudget erneut versucht
            }
            pending.AddLast(request);
        }
        else if (request.Release >= 0 && owned[request.Release])
        {
            owned[request.Release] = false;
            mutexes[request.Release].ReleaseMutex();
        }
    }

    private bool Open(Mutex[] mutexes)
    {
        var security = new MutexSecurity();
        // Authentifizierte Anwender dürfen die Slots belegen und freigeben;
        // SYSTEM und Administratoren erhalten Vollzugriff.
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            MutexRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            MutexRights.FullControl, AccessControlType.Allow));
        try
        {
            for (int i = 0; i < _slots; i++)
                mutexes[i] = OpenOrCreate(_prefix + i.ToString(CultureInfo.InvariantCulture), security);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            // A single failed slot discards all of them, which leads to the permanent fallback in
            // Run.
            for (int i = 0; i < _slots; i++) { mutexes[i]?.Dispose(); mutexes[i] = null!; }
            return false;
        }
    }

    private static Mutex OpenOrCreate(string name, MutexSecurity security)
    {
        // Up to six rounds: open an existing mutex, else create it; createdNew false means another
        // process created it first, so the handle is discarded and opening is tried again.
        for (int attempt = 0; attempt <= 5; attempt++)
        {
            try
            {
                return MutexAcl.OpenExisting(name, MutexRights.Modify | MutexRights.Synchronize);
            }
            catch (WaitHandleCannotBeOpenedException) { }

            try
            {
                var created = MutexAcl.Create(false, name, out bool createdNew, security);
                if (createdNew) return created;
                created.Dispose();
            }
            catch (UnauthorizedAccessException) when (attempt < 3)
            {
            }
        }
        throw new IOException($"Platz {name} ließ sich weder öffnen noch anlegen.");
    }

    private void SwitchToFallback(string message, bool permanent)
    {
        // Only the first switch sets the time and warns; the permanent flag, once set, is never
        // cleared.
        if (_mode == BudgetMode.Fallback) return;
        _mode = BudgetMode.Fallback;
        _permanentFallback |= permanent;
        _fallbackSinceUtc = DateTime.UtcNow;
        _warn?.Invoke(message);
    }

    public void Dispose()
    {
        _requests.CompleteAdding();
        // CompleteAdding lets Run finish its pending work and exit; Join waits at most five
        // seconds before the queue is disposed.
        _thread.Join(TimeSpan.FromSeconds(5));
        _requests.Dispose();
        _fallback.Dispose();
    }

    /// <summary>
    /// An acquire request carries the completion source; a release request has none and carries the
    /// slot index in Release.
    /// </summary>
    private sealed class Request
    {
        public Request(TaskCompletionSource<int>? acquire, int release, CancellationToken ct)
        {
            Acquire = acquire; Release = release; Ct = ct; QueuedUtc = DateTime.UtcNow;
        }
        public TaskCompletionSource<int>? Acquire { get; }
        public int Release { get; }
        public CancellationToken Ct { get; }
        public DateTime QueuedUtc { get; }
    }
}
