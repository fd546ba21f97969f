/*
 * Evaluates a 30-day trial followed by a 7-day grace period, using the install timestamp and the
 * file read through an ITrialStore, with time taken from a TimeProvider. Evaluate may write the
 * file back, and when the clock has gone back it calculates from the last seen time instead of
 * now.
 */
using System;
using System.Linq;

namespace LorvaLin.Drive.Licensing;

/// <summary>30-Tage-Testzeitraum mit anschließender Kulanzfrist.
/// <para>Start ist der frühere Wert aus Installationszeitstempel (HKLM) und Datei. Eine
/// zurückgestellte Uhr wird am zuletzt gesehenen Zeitpunkt erkannt.</para></summary>
public sealed class TrialPeriod {
    private readonly TimeProvider time;

    /// <summary>Dauer der Testphase.</summary>
    public const int Days = 30;

    /// <summary>Dauer der Kulanzfrist nach Ablauf der Testphase.</summary>
    public const int GraceDays = 7;

    /// <summary>Erlaubte Abweichung, bevor eine zurückgestellte Uhr als Manipulation gilt.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(48);

    public TrialPeriod(ITrialStore store, TimeProvider time) {
        this.time = time;
        Store = store;
    }

    public ITrialStore Store { get; }

    public Result Evaluate(bool persist = true) {
        var now = time.GetUtcNow();
        var installStart = Store.ReadInstallStart();
        var file = Store.ReadFile();
        // The earliest known start wins, so deleting one source does not restart the trial. For
        // example, an install value of 1 March and a file start of 5 March give 1 March. If
        // neither source exists, the trial starts now.
        var start = new[] { installStart, file?.StartUtc }
            .Where(d => d.HasValue)
            .Select(d => d!.Value)
            .DefaultIfEmpty(now)
            .Min();
        var latestSeen = file?.LatestSeenUtc;
        // Tampering only counts beyond 48 hours. If the last seen time is the 10th and now is the
        // 7th, the clock is 72 hours behind, so this counts as tampered.
        var clockTampered = latestSeen is { } seen && seen - now > ClockTolerance;
        var persisted = file != null;

        // The file is written only when it is missing, its start differs, or time has moved
        // forward. With a tampered clock, the stored latest-seen value is kept rather than
        // lowered.
        if (persist && (file == null || file.StartUtc != start || (!clockTampered && (latestSeen is null || now > latestSeen)))) {
            persisted = Store.TryWriteFile(new TrialData(start, clockTampered ? latestSeen : Max(latestSeen, now)));
        }

        var end = start.AddDays(Days);
        // Time is frozen at the last seen point, so rolling the clock back gains no trial days.
        var effectiveNow = clockTampered ? latestSeen!.Value : now;
        // The value is rounded up, so 29.2 remaining days reports 30. After the end it becomes
        // zero or negative.
        var daysLeft = (int)Math.Ceiling((end - effectiveNow).TotalDays);
        var graceEnd = end.AddDays(GraceDays);
        return new Result(start, end, daysLeft, effectiveNow < end, clockTampered, persisted) {
            InGrace = effectiveNow >= end && effectiveNow < graceEnd,
            GraceDaysLeft = (int)Math.Ceiling((graceEnd - effectiveNow).TotalDays),
        };
    }

    private static DateTimeOffset Max(DateTimeOffset? a, DateTimeOffset b) =>
        a is { } value && value > b ? value : b;

    /// <summary>Ergebnis einer Auswertung des Testzeitraums.</summary>
    public sealed record Result(DateTimeOffset StartUtc, DateTimeOffset EndUtc, int DaysLeft, bool Active, bool ClockTampered, bool Persisted) {
        public DateTimeOffset GraceEndUtc => EndUtc.AddDays(GraceDays);

        public bool InGrace { get; init; }

        public int GraceDaysLeft { get; init; }
    }
}
