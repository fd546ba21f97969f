namespace LorvaLin.Drive.Stresstest;

/// <summary>
/// Begleitet das Profil massenkopie: Ziel ist --vielfaches mal das Cache-Budget des Agenten (über die Pipe)
/// bzw. --datenmenge GB. Alle 10 s werden Datenrate (Bremse) und der vom Laufwerk gemeldete freie Platz
/// gemessen; ist das Ziel erreicht, endet die Last. Finish() hält das Ergebnis samt abgelehnter
/// Schreibvorgänge („Datenträger voll“) fest.
/// </summary>
internal sealed class MassCopyMonitor : IDisposable
{
    private readonly RunContext _run;
    private readonly CancellationTokenSource _load;
    private readonly CancellationTokenSource _cts = new();
    private readonly long? _target;
    private Task? _loop;
    private double _maxRate, _lastRate;
    private long? _minFree, _lastFree;
    private bool _finished;

    private MassCopyMonitor(RunContext run, CancellationTokenSource load, long? target)
    {
        _run = run;
        _load = load;
        _target = target;
    }

    public static MassCopyMonitor Start(RunContext run, CancellationTokenSource load)
    {
        var o = run.Options;
        long? target = o.MassCopyGB is { } gb ? (long)(gb * 1024 * 1024 * 1024)
            : AgentPipe.CacheBudget() is { } budget ? (long)(budget * o.MassCopyFactor) : null;
        run.Note(target is { } t
            ? $"Massenkopie: Ziel {t / 1073741824.0:N1} GB" + (o.MassCopyGB == null ? $" ({o.MassCopyFactor:0.#} × Cache-Budget des Agenten)." : ".")
            : "Massenkopie: Cache-Budget des Agenten nicht lesbar (Pipe) – die Last läuft die vorgegebene Dauer.");
        var monitor = new MassCopyMonitor(run, load, target);
        monitor._loop = Task.Run(() => monitor.LoopAsync(monitor._cts.Token));
        return monitor;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        var lastBytes = Interlocked.Read(ref _run.BytesWritten);
        var lastAt = DateTime.UtcNow;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var bytes = Interlocked.Read(ref _run.BytesWritten);
                var now = DateTime.UtcNow;
                _lastRate = (bytes - lastBytes) / 1048576.0 / Math.Max(1.0 / 60, (now - lastAt).TotalMinutes);
                _maxRate = Math.Max(_maxRate, _lastRate);
                (lastBytes, lastAt) = (bytes, now);
                try
                {
                    _lastFree = new DriveInfo(_run.Root).AvailableFreeSpace;
                    _minFree = Math.Min(_minFree ?? long.MaxValue, _lastFree.Value);
                }
                catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { }
                if (_target is { } t && bytes >= t)
                {
                    _run.Note($"Massenkopie: Ziel erreicht ({bytes / 1073741824.0:N1} GB), Last wird beendet.");
                    _load.Cancel();
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Beendet die Messung und hält Kopiermenge, Bremse, freien Platz und abgelehnte Schreibvorgänge fest.</summary>
    public void Finish()
    {
        if (_finished) return;
        _finished = true;
        _cts.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        var bytes = Interlocked.Read(ref _run.BytesWritten);
        _run.Note($"Massenkopie: {bytes / 1073741824.0:N1} GB kopiert" + (_target is { } t ? $" von {t / 1073741824.0:N1} GB" : "") +
                  $"; Datenrate höchstens {_maxRate:N0}, zuletzt {_lastRate:N0} MB/min" +
                  $"; gemeldeter freier Platz zuletzt {(_lastFree is { } f ? $"{f / 1073741824.0:N1} GB" : "–")}, mindestens {(_minFree is { } m ? $"{m / 1073741824.0:N1} GB" : "–")}" +
                  $"; {Interlocked.Read(ref _run.DiskFullCount):N0} Schreibvorgänge wegen vollem Datenträger abgelehnt.");
    }

    public void Dispose()
    {
        Finish();
        _cts.Dispose();
    }
}
