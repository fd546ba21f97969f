using System;

namespace LorvaLin.Drive.FileSystem;

/// <summary>Zeitmaß je Quelle. Nur Refresh (sichtbarer + unsichtbarer
/// Verzeichnisabgleich) wandert auf das Quellintervall; der Kachel-Lastlauf (PreloadAsync) und der
/// Backend-Watchdog bleiben fest auf dem Mount-Intervall, weil beide Live-Prüfung sind.</summary>
public static class RefreshTiming
{
    /// <summary>Sanfter Wartezustand bis zum nächsten automatischen Refresh.
    /// intervalMinutes ≤0 = „Aktualisieren" Manuell ⇒ niemals automatisch (null = kein Timer);
    /// random injizierbar (Test-Disziplin, wie NetworkHealthMonitor).</summary>
    public static TimeSpan? NextDelay(int intervalMinutes, int failures, bool sessionStart, Func<double> random, TimeSpan? retryAfter = null)
    {
        if (intervalMinutes <= 0) return null;
        var baseI = TimeSpan.FromMinutes(Math.Clamp(intervalMinutes, 5, 1440));
        if (failures > 0)
        {
            var back = TimeSpan.FromMinutes(Math.Min(baseI.TotalMinutes, Math.Pow(2, Math.Min(failures - 1, 20))));
            if (retryAfter is { } ra && ra > back) back = ra > baseI ? baseI : ra; // Retry-After gilt, nie länger als das Intervall
            return back;
        }
        var delay = baseI + TimeSpan.FromTicks((long)(baseI.Ticks * 0.2 * random()));
        if (sessionStart) delay += TimeSpan.FromSeconds(120 * random()); // Start-Fächerung über 2 min
        return delay;
    }
}
