using LorvaLin.Drive.Stresstest;

namespace LorvaLin.Drive.Tests.Stresstest;

public class OptionsTests
{
    [Fact]
    public void EachModeIsParsed()
    {
        var live = Options.Parse(["--laufwerk", "x", "--ziel-url", "https://t.sharepoint.com/sites/CTD-Stresstest/D", "--dauer", "90s", "--profil", "böse"]);
        Assert.Equal("X:", live.Drive);
        Assert.Equal(TimeSpan.FromSeconds(90), live.Duration);
        Assert.True(live.Disruptions); // profile boese switches the disruptions on
        Assert.True(Options.Parse(["--trocken", "ordner"]).IsDryRun);
        Assert.Equal("r1", Options.Parse(["--fortsetzen", "r1"]).Resume);
        Assert.Equal("r2", Options.Parse(["--wiederholen", "r2"]).Repeat);
        Assert.Equal("r3", Options.Parse(["--aufraeumen", "r3"]).Cleanup);
        Assert.Equal("https://t", Options.Parse(["--zielinfo", "https://t"]).SiteCheck);
        Assert.True(Options.Parse(["--anmelden"]).Login);
        Assert.True(Options.Parse(["--abmelden"]).Logout);
        Assert.True(Options.Parse(["--hilfe"]).Help);
        Options.Parse(["--stoerungen-aufraeumen"]); // accepted, MainAsync runs it first
    }

    [Theory]
    [InlineData(0, "--hilfe")]
    [InlineData(2, "--unbekannt")]
    [InlineData(2, "--dauer", "5x")]
    [InlineData(2, "--profil", "riesig")]
    [InlineData(2, "--laufwerk", "XY")]
    [InlineData(2, "--seed")]
    public async Task HelpAndBadOptionsGiveTheirExitCode(int exitCode, params string[] args)
        => Assert.Equal(exitCode, await StressProgram.MainAsync(args));
}
