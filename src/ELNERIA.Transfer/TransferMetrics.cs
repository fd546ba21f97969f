/*
 * Thread-safe transfer counters: plain totals are changed with Interlocked, and Queued and Active
 * take a signed delta, so callers pair each increment with a matching decrement. Throttle events
 * also keep timestamps in a locked queue from which ThrottlesPerMinute counts the recent ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ELNERIA.Transfer;

/// <summary>Laufende Zähler der Übertragungen.</summary>
public sealed class TransferMetrics
{
    private long _activeSmall, _activeLarge, _queuedSmall, _queuedLarge;
    private long _resumed, _sessions, _throttles;
    private readonly Queue<DateTimeOffset> _recentThrottles = new();

    public long ActiveSmall => Interlocked.Read(ref _activeSmall);
    public long ActiveLarge => Interlocked.Read(ref _activeLarge);
    public long QueuedSmall => Interlocked.Read(ref _queuedSmall);
    public long QueuedLarge => Interlocked.Read(ref _queuedLarge);
    public long ResumedUploads => Interlocked.Read(ref _resumed);
    public long NewUploadSessions => Interlocked.Read(ref _sessions);
    public long ThrottleEvents => Interlocked.Read(ref _throttles);

    public int ThrottlesPerMinute(DateTimeOffset now)
    {
        lock (_recentThrottles)
        {
            // Assumes timestamps arrive in non-decreasing order, so old entries sit at the front:
            // entries at 0 s and 30 s with now at 70 s drop the first and return 1.
            while (_recentThrottles.Count > 0 && now - _recentThrottles.Peek() > TimeSpan.FromMinutes(1))
                _recentThrottles.Dequeue();
            return _recentThrottles.Count;
        }
    }

    /// <summary>
    /// The conditional ref picks which field the single atomic add changes.
    /// </summary>
    internal void Queued(bool small, int delta) => Interlocked.Add(ref small ? ref _queuedSmall : ref _queuedLarge, delta);
    internal void Active(bool small, int delta) => Interlocked.Add(ref small ? ref _activeSmall : ref _activeLarge, delta);
    internal void Resumed() => Interlocked.Increment(ref _resumed);
    internal void SessionCreated() => Interlocked.Increment(ref _sessions);
    internal void Throttled(DateTimeOffset now)
    {
        Interlocked.Increment(ref _throttles);
        lock (_recentThrottles)
        {
            _recentThrottles.Enqueue(now);
            while (_recentThrottles.Count > 10000) _recentThrottles.Dequeue();
        }
    }
}
