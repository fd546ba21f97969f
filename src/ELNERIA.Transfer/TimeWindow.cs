/*
 * Checks whether a local time falls inside a set of weekdays plus a time span, and parses such
 * windows from text. ParseList splits the text at semicolons and reads each entry's day part with
 * ParseDays, which relies on Day, and its time part with ParseTimes. Entries it cannot read become
 * error messages instead of exceptions, so valid windows are still returned.
 */
namespace ELNERIA.Transfer;

/// <summary>Zeitfenster: lokale Wochentage + zeitliche Spanne (über Mitternacht möglich); läuft sie über Mitternacht, zählt der Wochentag ihres Beginns.</summary>
public sealed record TimeWindow(IReadOnlySet<DayOfWeek> Days, TimeOnly Start, TimeOnly End)
{
    public bool Contains(DateTime localTime)
    {
        var t = TimeOnly.FromDateTime(localTime);
        // When Start equals End, the overnight branch applies. For example, "Mo 00:00-24:00" then
        // covers all of Monday.
        if (Start < End)
            return Days.Contains(localTime.DayOfWeek) && t >= Start && t < End;
        // Example: with "Fr 22:00-06:00", Saturday at 03:00 matches through the previous-day
        // check, because Friday is in Days.
        return (Days.Contains(localTime.DayOfWeek) && t >= Start)   // Abend des Tages selbst
            || (Days.Contains(localTime.AddDays(-1).DayOfWeek) && t < End); // Nachts, Fortsetzung des Vortags
    }

    /// <summary>Nimmt das Format „Mo-Fr 07:00-18:00; Sa 09:00-13:00“ (Tage deutsch oder englisch abgekürzt, kommagetrennte Listen und Bereiche). 24:00 gilt als Spannenende, nicht als Start.</summary>
    public static IReadOnlyList<TimeWindow> ParseList(string text, out IReadOnlyList<string> errors)
    {
        var list = new List<TimeWindow>();
        var bad = new List<string>();
        foreach (var entry in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            HashSet<DayOfWeek>? days = null; (TimeOnly, TimeOnly)? times = null;
            // An entry needs exactly two space-separated parts, so "Mo-Fr 07:00 - 18:00" is
            // rejected.
            if (parts.Length == 2 && (days = ParseDays(parts[0])) is not null && (times = ParseTimes(parts[1])) is { } t)
                list.Add(new TimeWindow(days, t.Item1, t.Item2));
            else
                bad.Add($"Zeitfenster „{entry}“ nicht erkannt (Beispiel: „Mo-Fr 07:00-18:00“).");
        }
        errors = bad;
        return list;
    }

    /// <summary>
    /// The index order matches the DayOfWeek numbering, starting with Sunday at 0, so Day's result
    /// can be cast directly.
    /// </summary>
    private static readonly string[][] DayNames = [new[] { "so", "sun", "su" }, new[] { "mo", "mon" }, new[] { "di", "tue", "tu" }, new[] { "mi", "wed", "we" }, new[] { "do", "thu", "th" }, new[] { "fr", "fri" }, new[] { "sa", "sat" }];

    private static int? Day(string s)
    {
        s = s.Trim().ToLowerInvariant();
        for (var i = 0; i < DayNames.Length; i++)
            if (Array.Exists(DayNames[i], d => d == s)) return i;
        return null;
    }

    private static HashSet<DayOfWeek>? ParseDays(string s)
    {
        var result = new HashSet<DayOfWeek>();
        foreach (var piece in s.Split(','))
        {
            var range = piece.Split('-');
            if (range.Length == 1 && Day(range[0]) is { } one)
                result.Add((DayOfWeek)one);
            else if (range.Length == 2 && Day(range[0]) is { } from && Day(range[1]) is { } to)
                for (var d = from; ; d = (d + 1) % 7) { result.Add((DayOfWeek)d); if (d == to) break; }
            else
                return null;
        }
        return result.Count > 0 ? result : null;
    }

    private static (TimeOnly, TimeOnly)? ParseTimes(string s)
    {
        var p = s.Split('-');
        if (p.Length != 2 || !TimeOnly.TryParseExact(p[0], ["H:mm", "HH:mm"], out var from)) return null;
        // TimeOnly cannot hold 24:00, so it becomes midnight. This makes Start not less than End
        // and sends Contains into the overnight branch.
        if (p[1] == "24:00") return (from, TimeOnly.MinValue);
        return TimeOnly.TryParseExact(p[1], ["H:mm", "HH:mm"], out var to) ? (from, to) : null;
    }
}
