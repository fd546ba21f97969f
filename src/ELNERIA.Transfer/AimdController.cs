namespace ELNERIA.Transfer;

/// <summary>Additiv erhöhen, multiplikativ senken. Startet bei der halben Obergrenze.</summary>
public sealed class AimdController
{
    private readonly TimeProvider _time;
    private int _successes;
    private DateTimeOffset _noDecreaseUntil;
    private readonly Lock _sync = new();

    /// <summary>
    /// Max is at least 1; Limit starts at half of it, rounded up: Max 5 gives 3, Max 1 gives 1.
    /// </summary>
    public AimdController(int max, TimeProvider? time = null) { Max = Math.Max(1, max); Limit = Math.Max(1, (Max + 1) / 2); _time = time ?? TimeProvider.System; }

    public int Max { get; }
    public int Limit { get; private set; }

    /// <summary>Nach je Limit Erfolgen wächst die Grenze um 1; dieses Ereignis meldet das Wachsen, damit Wartende nachrücken können.</summary>
    internal event Action? Changed;

    public void Success()
    {
        var grownTo = 0;
        using (var scope = _sync.EnterScope())
        {
            if (Limit >= Max) return;
            // The limit grows by one per Limit successes: from 3, three successes give 4, then
            // four more give 5.
            if (++_successes >= Limit) { grownTo = ++Limit; _successes = 0; }
        }
        // Raised outside the lock, so handlers that take their own lock never run inside this one.
        if (grownTo > 0) Changed?.Invoke();
    }

    /// <summary>Multiplikativ halbieren. Pro Sperr-Zeitfenster maximal einmal: Alle in Flug befindlichen Aufgaben melden dieselbe Überlast, ein Halbieren pro Meldung würde die Grenze zu stark drücken.</summary>
    private static readonly TimeSpan MinCooldown = TimeSpan.FromSeconds(2);

    public void Decrease(TimeSpan pause)
    {
        using var scope = _sync.EnterScope();
        var now = _time.GetUtcNow();
        // The window is the longer of pause and two seconds.
        if (now < _noDecreaseUntil) return;
        // Never below 1: 5 gives 2, and 1 stays 1.
        Limit = Math.Max(1, Limit / 2);
        _successes = 0;
        _noDecreaseUntil = now + (pause > MinCooldown ? pause : MinCooldown);
    }
}

/// <summary>Tor mit veränderlicher Obergrenze: Nach einer Halbierung laufen aktive Aufgaben zu Ende, Wartende rücken erst nach, wenn sie unter die neue Grenze passen. Vergabe in FIFO-Reihenfolge.</summary>
internal sealed class AdaptiveGate
{
    private readonly Lock _sync = new();
    private readonly LinkedList<TaskCompletionSource> _waiters = new();
    private int _active;
    private AimdController? _subscribed;

    public async Task WaitAsync(AimdController aimd, CancellationToken ct)
    {
        TaskCompletionSource tcs;
        using (var scope = _sync.EnterScope())
        {
            // Einmalig beim Controller anmelden, damit ein Wachsen der Grenze Wartende nachrücken lässt.
            if (_subscribed is null) { _subscribed = aimd; aimd.Changed += Pump; }
            // A free slot is taken directly only when the queue is empty, so newcomers never
            // overtake waiters.
            if (_active < aimd.Limit && _waiters.Count == 0) { _active++; return; }
            // Completion in Pump then does not run the waiter's continuation on the releasing
            // thread.
            tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters.AddLast(tcs);
        }

        await using var unregister = ct.Register(() =>
        {
            using var scope = _sync.EnterScope();
            // Fails once Pump has dequeued the waiter; the slot is then granted and must still be
            // released.
            if (_waiters.Remove(tcs)) tcs.TrySetCanceled(ct);
        }).ConfigureAwait(false);

        await tcs.Task.ConfigureAwait(false);
    }

    public void Release(AimdController aimd)
    {
        using (var scope = _sync.EnterScope()) _active--;
        Pump();
    }

    /// <summary>Lässt Wartende in FIFO-Reihenfolge nach, solange die Grenze des angemeldeten Controllers nicht erreicht ist.</summary>
    private void Pump()
    {
        // Always the first subscribed controller's limit, read once per call.
        var limit = _subscribed?.Limit ?? 1;
        while (true)
        {
            TaskCompletionSource next;
            using (var scope = _sync.EnterScope())
            {
                if (_waiters.Count == 0 || _active >= limit) return;
                next = _waiters.First!.Value;
                _waiters.RemoveFirst();
                _active++; // Der Platz wird für den Wartenden belegt.
            }
            next.TrySetResult(); // Freigabe außerhalb der Sperre.
        }
    }
}
