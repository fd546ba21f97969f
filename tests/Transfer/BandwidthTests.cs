using System.Diagnostics;
using ELNERIA.Transfer;

namespace LorvaLin.Drive.Tests.Transfer;

public class BandwidthTests
{
    private sealed class Clock(DateTime local) : TimeProvider
    {
        public DateTime Local { get; set; } = local;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
        public override DateTimeOffset GetUtcNow() => new(Local, TimeSpan.Zero);
    }

    [Fact]
    public async Task LimiterThrottlesOnlyInsideItsTimeWindows()
    {
        var windows = TimeWindow.ParseList("Mo-Fr 07:00-18:00; Sa 22:00-02:00; Feiertag 10:00-12:00", out var errors);
        Assert.Equal(2, windows.Count);
        Assert.Contains("Feiertag", Assert.Single(errors));

        var clock = new Clock(new DateTime(2026, 6, 7, 1, 0, 0));   // Sunday night: continuation of Saturday's window
        var limiter = new BandwidthLimiter(100, windows, clock);
        Assert.True(limiter.IsActive);
        await limiter.WaitAsync(100 * 1024, CancellationToken.None);   // the full bucket passes at once
        var watch = Stopwatch.StartNew();
        await limiter.WaitAsync(20 * 1024, CancellationToken.None);    // 20 KiB over: 0.2 s at 100 KiB/s
        Assert.True(watch.ElapsedMilliseconds >= 150, $"{watch.ElapsedMilliseconds} ms");

        clock.Local = new DateTime(2026, 6, 7, 3, 0, 0);                // Sunday 03:00: no window
        Assert.False(limiter.IsActive);
        Assert.True(limiter.WaitAsync(1L << 30, CancellationToken.None).IsCompleted);
        clock.Local = new DateTime(2026, 6, 8, 6, 59, 0);               // Monday before 07:00
        Assert.False(limiter.IsActive);
    }

    [Fact]
    public void ValidateCorrectsBadOptionsAndEngineReportsThem()
    {
        var notes = new List<string>();
        using var engine = new TransferEngine(new TransferOptions
        {
            ChunkSize = 1_000_000, SmallFileThreshold = 5L * 1024 * 1024, MaxSessionParallel = 0,
        }, serverWide: false, warn: notes.Add);

        Assert.Equal(3, notes.Count);
        Assert.Equal((983_040, 4L * 1024 * 1024, 1), (engine.Options.ChunkSize, engine.Options.SmallFileThreshold, engine.Options.MaxSessionParallel));
        Assert.Contains(notes, n => n.StartsWith("Blockgröße 1"));
    }
}
