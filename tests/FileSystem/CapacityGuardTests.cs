using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.FileSystem.Capacity;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.Tests.FileSystem;

public class CapacityGuardTests
{
    private sealed class Volume : IVolumeProbe
    {
        public long Free;
        public long FreeBytes(string path) => Free;
        public long TotalBytes(string path) => 1_000_000;
    }

    private static (CapacityGuard Guard, Volume Volume, Func<long, long> Unsent, FakeLog Log) Guard()
    {
        var volume = new Volume { Free = 10_000 };
        long unsent = 0;
        var log = new FakeLog();
        var guard = new CapacityGuard(new CapacitySettings { BudgetBytes = 1000, ReserveBytes = 100, MassCopy = MassCopyMode.Off },
            () => unsent, volume, "/cache", () => 0, () => false, log, new NoticeBoard(), log);
        return (guard, volume, value => unsent = value, log);
    }

    [Fact]
    public void Writes_are_braked_with_hysteresis_as_unsent_bytes_fill_the_budget()
    {
        var (guard, _, unsent, log) = Guard();
        Assert.Equal(WriteDecision.Allow, guard.BeforeWrite(10, 10));

        unsent(850); guard.Refresh(force: true);
        var braked = guard.BeforeWrite(10, 10);
        Assert.False(braked.DiskFull);
        Assert.True(braked.Delay > TimeSpan.Zero);

        unsent(700); guard.Refresh(force: true);   // zwischen den Marken: bleibt gebremst
        Assert.True(guard.BeforeWrite(10, 10).Delay > TimeSpan.Zero);
        unsent(500); guard.Refresh(force: true);
        Assert.Equal(WriteDecision.Allow, guard.BeforeWrite(10, 10));
        Assert.Equal([OperationsEvent.BrakeActive, OperationsEvent.BrakeReleased], log.Operations);
    }

    [Fact]
    public void Writes_are_refused_at_the_reserve_counting_what_was_written_since_the_last_volume_reading()
    {
        var (guard, volume, _, log) = Guard();
        volume.Free = 130; guard.Refresh(force: true);
        Assert.False(guard.BeforeWrite(10, 10).DiskFull);
        Assert.False(guard.BeforeWrite(20, 10).DiskFull);
        Assert.False(guard.BeforeWrite(30, 10).DiskFull);
        var full = guard.BeforeWrite(40, 10);
        Assert.Equal((true, "Volume-Reserve erreicht"), (full.DiskFull, full.Reason));
        Assert.Equal(WriteDecision.Allow, guard.BeforeWrite(40, -10)); // Kürzen gibt frei

        volume.Free = 10_000; guard.Refresh(force: true);
        Assert.Equal("Datei größer als das Cache-Budget", guard.BeforeWrite(1001, 10).Reason);
        Assert.Equal("Website-Kontingent erschöpft", guard.BeforeWrite(10, 10, "Team", quotaRemaining: 5).Reason);
        Assert.Equal(3, guard.Rejected);
        Assert.Contains(OperationsEvent.HardLimitReached, log.Operations);
    }
}
