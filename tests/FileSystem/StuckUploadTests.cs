using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.FileSystem.Admin;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.Tests.FileSystem;

public class StuckUploadTests
{
    [Theory]
    [InlineData(null, false, false, 0, StuckReason.Other, false)]
    [InlineData("423 Locked: ausgecheckt", false, false, 1, StuckReason.Locked, true)]
    [InlineData("403 Forbidden", false, false, 1, StuckReason.PermissionMissing, true)]
    [InlineData("Pfad zu lang", false, false, 1, StuckReason.InvalidName, true)]
    [InlineData("Zeitüberschreitung", false, false, 3, StuckReason.Other, true)]
    [InlineData("403", true, false, 1, StuckReason.OtherHost, true)]
    [InlineData("403", false, true, 1, StuckReason.MissingContent, true)]
    public void Classification_ranks_host_and_missing_content_before_the_error_text(string? error, bool elsewhere, bool missing, int attempts, StuckReason reason, bool stuck)
    {
        var n = new OverlayNode { Key = "k", ParentKey = "root", Name = "a.txt", LastError = error, Attempts = attempts,
            ElsewhereHost = elsewhere ? "PC-2" : null, MissingContent = missing };
        Assert.Equal((reason, stuck), (StuckClassifier.Classify(n), StuckClassifier.IsStuck(n)));
    }

    [Fact]
    public async Task Stop_preview_emergency_stop_into_quarantine_then_retry_and_reimport()
    {
        await using var f = new DriveFixture();
        var locked = true;
        f.Remote.Refuse = name => locked ? new RemoteException(RemoteErrorKind.Locked, "Die Datei ist gesperrt (423).", 423) : null;
        var ns = f.Mount();
        DriveFixture.Write(ns, @"\gesperrt.txt", "Inhalt");
        await f.Queue.RunOnceAsync(force: true);

        var item = Assert.Single(f.Queue.Stuck());
        Assert.Equal((StuckReason.Locked, @"X:\gesperrt.txt", 6L), (item.Reason, item.LocalPath, item.Bytes));
        var scope = new StopScope { DriveLetter = "X:" };
        var preview = f.Queue.PreviewStop(scope, withPaths: false);
        Assert.Equal((1, 6L, "X"), (preview.Count, preview.Bytes, Assert.Single(preview.Drives)));
        Assert.Equal(1, preview.Reasons[StuckReasons.Text(StuckReason.Locked)]);
        Assert.True(f.Queue.RetryStuck(item.Id));
        Assert.Empty(f.Queue.Stuck());
        Assert.False(f.Queue.RetryStuck("scope1|unbekannt"));
        await f.Queue.RunOnceAsync(force: true); // weiterhin gesperrt

        var quarantine = Path.Combine(f.Dir, "quarantaene");
        Assert.False((await f.Queue.EmergencyStopAsync(scope, 2, "Test", quarantine, "S-1-5-21-1", 1)).Ok); // Anzahl geändert
        Assert.False((await f.Queue.EmergencyStopAsync(scope, 1, " ", quarantine, "S-1-5-21-1", 1)).Ok);     // ohne Begründung
        Assert.Equal(1, f.Queue.PendingTotal);
        var stop = await f.Queue.EmergencyStopAsync(scope, 1, "Test", quarantine, "S-1-5-21-1", 1);
        Assert.Equal((true, 1, 6L), (stop.Ok, stop.Count, stop.Bytes));
        Assert.Equal(0, f.Queue.PendingTotal);
        Assert.Null(ns.Find(@"\gesperrt.txt"));
        Assert.Contains(LorvaLin.Drive.Core.Logging.OperationsEvent.EmergencyStopExecuted, f.Log.Operations);

        locked = false;
        var reimport = f.Queue.ReimportQuarantine(stop.Directory!);
        Assert.Equal((true, 1), (reimport.Ok, reimport.Count));
        await f.Queue.RunOnceAsync(force: true);
        Assert.Equal("Inhalt", f.Remote.Text("gesperrt.txt"));
        Assert.Single(Directory.GetFiles(stop.Directory!, "reimport-*.json"));
    }
}
