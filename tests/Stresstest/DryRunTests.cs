using LorvaLin.Drive.Stresstest;

namespace LorvaLin.Drive.Tests.Stresstest;

// Verifier.RunAsync and Report.Write read the Windows identity and registry (FindBackups,
// WindowsVersion), so the dry run is checked through Verifier.CompareAsync, which RunAsync calls.
public sealed class DryRunTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "stresstest-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static async Task<VerifyResult> VerifyAsync(RunContext run)
    {
        var result = new VerifyResult();
        run.State.Normalize();
        var view = new FileSystemView(run.RunRoot);
        await Verifier.CompareAsync(run, view, result, await view.ListAsync(default), quick: false, default);
        return result;
    }

    [Fact]
    public async Task DryRunWorkloadIsGreenUntilTheTreeDeviates()
    {
        var o = Options.Parse(["--trocken", Path.Combine(_dir, "ziel"), "--profil", "klein", "--seed", "7"]);
        Assert.Null(SafetyLock.CheckDryRun(o.DryRunFolder!));
        using var run = new RunContext(o, RunContext.NewRunId(o.Seed), o.DryRunFolder!, Path.Combine(_dir, "bericht"), Path.Combine(_dir, "arbeit"));
        var worker = new Worker(run, 1, o.Seed);
        await worker.RunAsync(new CancellationToken(canceled: true)); // only creates the worker's folder
        // No folder ops, copy or move: they split "\" paths, which are one name on Linux.
        foreach (var op in new[] { OpType.Create, OpType.Create, OpType.Create, OpType.Create, OpType.Overwrite, OpType.Append,
                     OpType.ModifyMiddle, OpType.Rename, OpType.Delete,
                     OpType.WordPattern, OpType.ExcelPattern, OpType.ReadVerify })
            worker.Execute(op);
        Assert.Empty(run.UnexpectedErrors);

        var green = await VerifyAsync(run);
        Assert.Equal(("GRÜN", 0), (green.Ampel(run), green.ExitCode(run)));
        Assert.True(green.Ok >= 4);

        File.WriteAllBytes(run.Full(@"w1\~$fremd.docx"), [1]);
        var yellow = await VerifyAsync(run);
        Assert.Single(yellow.UnexpectedOther);
        Assert.Equal(("GELB", 1), (yellow.Ampel(run), yellow.ExitCode(run)));

        var lost = run.State.Files.Keys.First();
        File.Delete(run.Full(lost));
        var red = await VerifyAsync(run);
        Assert.Contains(red.Missing, m => m.StartsWith(lost, StringComparison.Ordinal));
        Assert.Equal(("ROT", 3), (red.Ampel(run), red.ExitCode(run)));
    }
}
