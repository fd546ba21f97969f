using System.Text.Json;
using LorvaLin.Drive.Stresstest;

namespace LorvaLin.Drive.Tests.Stresstest;

public sealed class SafetyLockTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("stresstest-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void DriveTargetNeedsSiteMarkerAndMarkerFile()
    {
        const string url = "https://t.sharepoint.com/sites/CTD-Stresstest/Freigegebene%20Dokumente";
        Assert.Contains(SafetyLock.MarkerFile, SafetyLock.Check(url, _dir));
        File.WriteAllText(Path.Combine(_dir, SafetyLock.MarkerFile), "");
        Assert.Null(SafetyLock.Check(url, _dir));
        Assert.Contains(SafetyLock.SiteMarker, SafetyLock.Check("https://t.sharepoint.com/sites/Vertrieb/Dokumente", _dir));
    }

    [Fact]
    public async Task DryRunIntoAnUnmarkedFolderIsRefused()
    {
        Assert.Equal(2, await StressProgram.MainAsync(["--trocken", _dir, "--dauer", "1s", "--bericht", Path.Combine(_dir, "bericht")]));
        Assert.False(Directory.Exists(Path.Combine(_dir, "_stress")));
        Assert.False(Directory.Exists(Path.Combine(_dir, "bericht")));
    }

    [Fact]
    public async Task RepeatedDryRunTakesTheOldRunsFolder()
    {
        var report = Directory.CreateDirectory(Path.Combine(_dir, "alt")).FullName;
        File.WriteAllText(Path.Combine(report, "lauf.json"), JsonSerializer.Serialize(new RunInfo("r1", 7, "klein", TimeSpan.FromSeconds(1), 1,
            false, false, null, null, _dir, report, report, DateTime.Now)));
        var (error, stderr) = (new StringWriter(), Console.Error);
        Console.SetError(error);
        try { Assert.Equal(2, await StressProgram.MainAsync(["--wiederholen", "r1", "--bericht", report])); }
        finally { Console.SetError(stderr); }
        Assert.Contains("keine Markierungsdatei", error.ToString());
    }
}
