/*
 * Throttles transfer throughput with a token bucket whose capacity and refill rate are both one
 * second's worth of bytes; callers await WaitAsync with each chunk size before using the chunk.
 * Throttling applies only when a positive limit is set and, if windows are given, the local time
 * falls inside one of them. A semaphore serializes reservations, so concurrent callers queue
 * behind each other's delays.
 */
using System.Collections.Generic;

namespace ELNERIA.Transfer;

/// <summary>Token-Bucket-Drossel mit optionalen Zeitfenstern.</summary>
public sealed class BandwidthLimiter
{
    private readonly long _bytesPerSecond;
    private readonly IReadOnlyList<TimeWindow> _windows;
    private readonly TimeProvider _time;
    private double _tokens;
    private long _lastTicks;
    private readonly SemaphoreSlim _sync = new(1, 1);

    public BandwidthLimiter(long limitKBps, IReadOnlyList<TimeWindow>? windows = null, TimeProvider? time = null)
    {
        // The limit is in KiB per second, so 500 gives 512000 bytes/s; zero or negative disables
        // throttling.
        _bytesPerSecond = Math.Max(0, limitKBps) * 1024L;
        _windows = windows ?? [];
        _time = time ?? TimeProvider.System;
        // The bucket starts full, so the first second's worth of bytes passes without delay.
        _tokens = _bytesPerSecond;
        _lastTicks = _time.GetTimestamp();
    }

    /// <summary>True, wenn jetzt gedrosselt wird (gesetzt + innerhalb eines Fensters).</summary>
    public bool IsActive
    {
        get
        {
            if (_bytesPerSecond <= 0) return false;
            if (_windows.Count == 0) return true;
            var local = _time.GetLocalNow().DateTime;
            return _windows.Any(w => w.Contains(local));
        }
    }

    /// <summary>Reserviert <paramref name="bytes"/>; wartet ggf., bis das Budget reicht.</summary>
    public async ValueTask WaitAsync(long bytes, CancellationToken ct)
    {
        if (bytes <= 0 || !IsActive) return;
        await _sync.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Refill();
            _tokens -= bytes;
            if (_tokens < 0)
            {
                // Sleeps off the deficit while still holding the lock: at 512000 bytes/s, an empty
                // bucket and a 65536-byte request give -65536 tokens and a 0.128 s delay.
                await Task.Delay(TimeSpan.FromSeconds(-_tokens / _bytesPerSecond), _time, ct).ConfigureAwait(false);
                Refill();
            }
        }
        finally
        {
            _sync.Release();
        }
    }

    private void Refill()
    {
        var now = _time.GetTimestamp();
        var elapsed = _time.GetElapsedTime(_lastTicks, now);
        _lastTicks = now;
        // The refill is capped at one second of bytes, so idle time never builds up a larger
        // burst.
        _tokens = Math.Min(_bytesPerSecond, _tokens + elapsed.TotalSeconds * _bytesPerSecond);
    }
}
