namespace ELNERIA.Transfer;

/// <summary>Zweigleisiger Planer: getrennte Gassen für kleine und große Übertragungen innerhalb einer gemeinsamen Sitzungsgrenze, flankiert vom Serverbudget. Aufgaben mit gleichem Abhängigkeitsschlüssel laufen nacheinander.</summary>
public sealed class TransferScheduler
{
    private readonly TransferOptions _options;
    private readonly ITransferBudget _budget;
    private readonly TimeProvider _time;
    private readonly Lane _small, _large;
    private readonly SemaphoreSlim _session;
    private readonly Dictionary<string, Task> _tails = new(StringComparer.Ordinal);
    private readonly Lock _pauseSync = new();
    private DateTimeOffset _resumeAt;

    /// <summary>Wartende und aktive Aufgaben je Gasse sowie Drosselungen der Gegenstelle.</summary>
    public TransferMetrics Metrics { get; } = new();

    private sealed class Lane
    {
        public Lane(AimdController aimd) { Aimd = aimd; Gate = new AdaptiveGate(); }
        public AimdController Aimd { get; }
        public AdaptiveGate Gate { get; }
    }

    public TransferScheduler(TransferOptions options, ITransferBudget? budget = null, TimeProvider? time = null)
    {
        _options = options.Validate(out _);
        _time = time ?? TimeProvider.System;
        _budget = budget ?? NoBudget.Instance;
        _session = new SemaphoreSlim(_options.MaxSessionParallel, _options.MaxSessionParallel);
        // Die groß-Gasse bleibt unter der Sitzungsgrenze: Somit passt auch bei überlappenden Lasten Platz für eine kleine Aufgabe.
        var largeCap = _options.MaxSessionParallel > 1 ? Math.Min(_options.MaxLargeParallel, _options.MaxSessionParallel - 1) : 1;
        // Die klein-Gasse darf nicht mehr Plätze beanspruchen, als die Sitzung insgesamt hergibt.
        _small = new Lane(new AimdController(Math.Min(_options.MaxSmallParallel, _options.MaxSessionParallel), _time));
        _large = new Lane(new AimdController(largeCap, _time));
    }

    public int SmallLimit => _small.Aimd.Limit;
    public int LargeLimit => _large.Aimd.Limit;

    public async Task<T> RunAsync<T>(string dependencyKey, long size, Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        var lane = _options.IsSmall(size) ? _small : _large;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;
        lock (_tails)
        {
            previous = _tails.TryGetValue(dependencyKey, out var t) ? t : Task.CompletedTask;
            _tails[dependencyKey] = done.Task;
        }

        Metrics.Queued(lane == _small, +1);
        var queued = true;
        try
        {
            await previous.WaitAsync(ct).ConfigureAwait(false);     // FIFO je Abhängigkeitsschlüssel
            await WaitForResumeAsync(ct).ConfigureAwait(false);
            await lane.Gate.WaitAsync(lane.Aimd, ct).ConfigureAwait(false);
            try
            {
                // Die Sitzung wird erst nach der Gasse belegt: So hält eine auf ihre Gasse wartende Aufgabe keinen Sitzungsplatz und bremst die andere Gasse nicht.
                await _session.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    using var hold = await _budget.AcquireAsync(ct).ConfigureAwait(false);    // serverweite Gates
                    Metrics.Queued(lane == _small, -1);
                    queued = false;
                    Metrics.Active(lane == _small, +1);
                    try
                    {
                        var result = await work(ct).ConfigureAwait(false);                 // die eigentliche Arbeit
                        lane.Aimd.Success();
                        return result;
                    }
                    finally { Metrics.Active(lane == _small, -1); }
                }
                finally { _session.Release(); }
            }
            finally { lane.Gate.Release(lane.Aimd); }
        }
        finally
        {
            if (queued) Metrics.Queued(lane == _small, -1);
            void Finish()
            {
                done.SetResult();
                lock (_tails)
                    if (_tails.TryGetValue(dependencyKey, out var t) && ReferenceEquals(t, done.Task))
                        _tails.Remove(dependencyKey);
            }
            if (previous.IsCompleted) Finish();
            else _ = previous.ContinueWith(_ => Finish(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    /// <summary>Die Gegenstelle hat gebremst: Beide Gassen senken ihre Grenze; mit einer Frist pausieren neue Aufgaben bis zu deren Ablauf.</summary>
    public void ReportThrottle(TimeSpan? retryAfter)
    {
        Metrics.Throttled(_time.GetUtcNow());
        var wait = retryAfter is { } r && r > TimeSpan.Zero ? r : TimeSpan.Zero;
        _small.Aimd.Decrease(wait);
        _large.Aimd.Decrease(wait);
        if (wait <= TimeSpan.Zero) return;
        lock (_pauseSync)
        {
            var until = _time.GetUtcNow() + wait;
            if (until > _resumeAt) _resumeAt = until;         // überlagerte Nachrichten verlängern denselben Halt
        }
    }

    private async Task WaitForResumeAsync(CancellationToken ct)
    {
        while (true)
        {
            TimeSpan wait;
            lock (_pauseSync) wait = _resumeAt - _time.GetUtcNow();
            if (wait <= TimeSpan.Zero) return;
            await Task.Delay(wait, _time, ct).ConfigureAwait(false); // über TimeProvider: im Test steuerbar
        }
    }

    private sealed class NoBudget : ITransferBudget
    {
        public static readonly NoBudget Instance = new();
        public ValueTask<IDisposable> AcquireAsync(CancellationToken ct) => ValueTask.FromResult<IDisposable>(Lease.None);
        public BudgetMode Mode => BudgetMode.None;
    }
}
