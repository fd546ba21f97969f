using System;
using System.Collections.Generic;
using System.Linq;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// Ein von einem Lauf abgedeckter Zeitraum.
public sealed record CoveredInterval(DateTimeOffset FromUtc, DateTimeOffset ToUtc);

/// Gesamtbild der gespeicherten Runden im Verhältnis zum gefragten Zeitraum.
/// DataFromUtc == null: für den Zeitraum liegen keine Daten vor.
public sealed record CoverageInfo(DateTimeOffset? DataFromUtc, IReadOnlyList<CoveredInterval> Gaps)
{
    /// Abgedeckt bis an den Anfang des Abfragezeitraums — die Zahl ist belastbar.
    public bool Complete(DateTimeOffset periodFromUtc) =>
        DataFromUtc is { } from && from <= periodFromUtc && Gaps.Count == 0;

    /// Fasst die Bereiche zusammen (Überschneidung oder höchstens ein Tag dazwischen)
    /// und bildet Abdeckung und Lücken.
    public static CoverageInfo Compute(
        IEnumerable<CoveredInterval> intervals, DateTimeOffset periodFromUtc, DateTimeOffset nowUtc)
    {
        // Runs ending at or before the period start are dropped. The rest are clipped to the
        // period start and to now, then sorted by start so that one pass can merge them.
        var clipped = intervals
            .Where(i => i.ToUtc > periodFromUtc)
            .Select(i => new CoveredInterval(
                i.FromUtc < periodFromUtc ? periodFromUtc : i.FromUtc,
                i.ToUtc > nowUtc ? nowUtc : i.ToUtc))
            .OrderBy(i => i.FromUtc);

        var merged = new List<CoveredInterval>();
        TimeSpan gap = TimeSpan.FromDays(1);
        foreach (var iv in clipped)
        {
            // A run starting at most one day after the current end extends it. Keeping the later
            // end stops a run lying inside an earlier one from shortening it. Example: end 10.03
            // 12:00, next start 11.03 10:00, so they merge.
            if (merged.Count > 0 && iv.FromUtc <= merged[^1].ToUtc + gap)
                merged[^1] = merged[^1] with { ToUtc = iv.ToUtc > merged[^1].ToUtc ? iv.ToUtc : merged[^1].ToUtc };
            else
                merged.Add(iv);
        }
        // If no run reaches into the period, DataFromUtc stays null, which Complete and Hints
        // treat as no data.
        if (merged.Count == 0)
            return new CoverageInfo(null, Array.Empty<CoveredInterval>());

        var gaps = new List<CoveredInterval>();
        // Merged ranges are always more than a day apart, so each neighbouring pair yields a gap.
        for (int i = 1; i < merged.Count; i++)
            gaps.Add(new CoveredInterval(merged[i - 1].ToUtc, merged[i].FromUtc));
        if (nowUtc - merged[^1].ToUtc > gap)
            gaps.Add(new CoveredInterval(merged[^1].ToUtc, nowUtc));

        // Beginnt die Abdeckung höchstens einen Tag nach dem Anfang des Zeitraums,
        // gilt sie ab dem Anfang des Zeitraums.
        TimeSpan laufEnvorherVom = merged[0].FromUtc - periodFromUtc;
        // Example: the period starts 01.03 00:00 and the first run starts 01.03 18:00, so coverage
        // counts from 01.03.
        return new CoverageInfo(laufEnvorherVom <= gap ? periodFromUtc : merged[0].FromUtc, gaps);
    }

    /// Hinweise in Deutsch für die Anzeige.
    public IReadOnlyList<string> Hints(DateTimeOffset periodFromUtc)
    {
        var hints = new List<string>();
        if (DataFromUtc is not { } from)
            hints.Add("Für den Zeitraum liegen keine Daten vor, Zahl kann zu niedrig sein.");
        else if (from > periodFromUtc)
            hints.Add($"Daten erst ab {from.ToLocalTime():dd.MM.yyyy} vorhanden, Zahl kann zu niedrig sein.");
        foreach (var g in Gaps)
            hints.Add($"Lücke vom {g.FromUtc.ToLocalTime():dd.MM.yyyy} bis {g.ToUtc.ToLocalTime():dd.MM.yyyy}: keine Daten (mehr als 30 Tage zwischen zwei Läufen), Zahl kann zu niedrig sein.");
        if (hints.Count > 0)
            hints.Add("Für eine lückenlose Zählung das Werkzeug mindestens alle 30 Tage laufen lassen, am besten als geplante Aufgabe.");
        return hints;
    }
}
