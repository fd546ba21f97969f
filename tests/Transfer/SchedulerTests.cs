using ELNERIA.Transfer;

namespace LorvaLin.Drive.Tests.Transfer;

public class SchedulerTests
{
    private const long Large = 10L * 1024 * 1024;

    private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 5000));

    [Fact]
    public async Task LanesLimitLargeTransfersAndKeepOrderPerKey()
    {
        using var engine = new TransferEngine(new TransferOptions { MaxLargeParallel = 4 }, serverWide: false);
        var scheduler = engine.Scheduler;
        var metrics = engine.Metrics;
        var gate = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = new List<string>();
        Task<int> Run(string name, string key, long size) => scheduler.RunAsync(key, size, async _ =>
        {
            lock (started) started.Add(name);
            return await gate.Task;
        }, CancellationToken.None);

        // The large lane starts at half of its maximum (4 → 2).
        var large = new[] { Run("L1", "a", Large), Run("L2", "b", Large), Run("L3", "c", Large) };
        WaitFor(() => metrics.ActiveLarge == 2);
        Assert.Equal(1, metrics.QueuedLarge);

        // Small transfers have their own lane; the same key waits for its predecessor, another key does not.
        var first = Run("K1", "k", 10);
        var second = Run("K2", "k", 10);
        var other = Run("O", "o", 10);
        WaitFor(() => metrics.ActiveSmall == 2);
        Assert.Equal(1, metrics.QueuedSmall);
        Assert.DoesNotContain("K2", started);

        gate.SetResult(1);
        await Task.WhenAll([.. large, first, second, other]);
        Assert.True(started.IndexOf("K1") < started.IndexOf("K2"));
        Assert.Equal((0L, 0L, 0L, 0L), (metrics.ActiveSmall, metrics.ActiveLarge, metrics.QueuedSmall, metrics.QueuedLarge));
    }

    [Fact]
    public async Task LimitGrowsWithSuccessAndHalvesOnThrottleWithPause()
    {
        using var engine = new TransferEngine(new TransferOptions(), serverWide: false);
        var scheduler = engine.Scheduler;
        Assert.Equal(4, scheduler.SmallLimit);
        for (var i = 0; i < 4; i++) await scheduler.RunAsync("k", 1, _ => Task.FromResult(0), CancellationToken.None);
        Assert.Equal(5, scheduler.SmallLimit);

        scheduler.ReportThrottle(null);
        Assert.Equal((2, 1), (scheduler.SmallLimit, scheduler.LargeLimit));
        scheduler.ReportThrottle(TimeSpan.FromSeconds(30));   // same overload: no second halving, but a pause
        Assert.Equal((2, 2L), (scheduler.SmallLimit, engine.Metrics.ThrottleEvents));

        using var cts = new CancellationTokenSource();
        var ran = false;
        var paused = scheduler.RunAsync("k", 1, _ => Task.FromResult(ran = true), cts.Token);
        await Task.Delay(100);
        Assert.False(ran);
        Assert.Equal(1, engine.Metrics.QueuedSmall);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => paused);
        Assert.Equal(0, engine.Metrics.QueuedSmall);
    }
}
