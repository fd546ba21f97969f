/*
 * Limits restarts to a maximum number within a sliding time window and works out a growing pause
 * before the next restart. Count first removes timestamps that fall outside the window, so TryTake
 * and Backoff both see only recent restarts.
 */
using System.Collections.Generic;

namespace LorvaLin.Drive.Core;

/// <summary>Gleitendes Neustartfenster mit wachsender Pause.</summary>
public sealed class RestartBudget
{
    private readonly int _max;
    private readonly TimeSpan _window;
    private readonly List<DateTime> _restarts = new();

    public RestartBudget(int maxRestarts, TimeSpan window)
    {
        _max = maxRestarts;
        _window = window;
    }

    public int Count(DateTime nowUtc)
    {
        // An entry exactly one window old already counts as expired.
        _restarts.RemoveAll(t => t <= nowUtc - _window);
        return _restarts.Count;
    }

    public bool TryTake(DateTime nowUtc)
    {
        if (Count(nowUtc) >= _max) return false;
        _restarts.Add(nowUtc);
        return true;
    }

    /// <summary>5 s → 15 s → 45 s → 135 s.</summary>
    public TimeSpan Backoff(DateTime nowUtc) =>
        TimeSpan.FromSeconds(5 * Math.Pow(3, Math.Max(0, Count(nowUtc) - 1)));
}
