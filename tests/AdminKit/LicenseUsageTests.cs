using LorvaLin.Drive.AdminKit;
using LorvaLin.Drive.AdminKit.LicenseUsage;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.Tests.Policy;

namespace LorvaLin.Drive.Tests.AdminKit;

public sealed class LicenseUsageTests : IDisposable
{
    private const string DriveApp = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
    private readonly string _root = Directory.CreateTempSubdirectory("lorvalin-nutzung-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Download der Anmeldeprotokolle: drei Benutzer der App, dazu eine fremde App und ein Fehlversuch.</summary>
    private string SignInExport()
    {
        var day = DateTime.UtcNow.AddDays(-3).ToString("yyyy-MM-dd HH:mm:ss");
        var path = Path.Combine(_root, "Anmeldungen.csv");
        File.WriteAllText(path, "Date (UTC);User ID;Application ID;Status\n"
            + $"{day};u1;{DriveApp.ToUpperInvariant()};Success\n{day};u2;{DriveApp};Success\n{day};u3;{DriveApp};Success\n{day};u1;{DriveApp};Success\n"
            + $"{day};u4;00000000-0000-0000-0000-000000000001;Success\n{day};u5;{DriveApp};Failure\n");
        return path;
    }

    [Fact]
    public async Task Sign_in_export_counts_users_above_seats_and_the_snapshot_reads_back()
    {
        var store = new LicenseUsageStore(Path.Combine(_root, "Lizenznutzung.db"), b => b, b => b);
        store.Log(@"MUSTER\admin", LicenseUsageStore.ActionNoticeConfirmed, "Test");
        var request = new LicenseUsageRequest { DriveAppId = DriveApp, Days = 30, Seats = 2, Account = @"MUSTER\admin" };

        var run = await new LicenseUsageRunner(store, new LicenseUsageSettings())
            .RunAsync(new PortalFileUsageSource(SignInExport()), request, "Datei", null, CancellationToken.None);

        Assert.True(run.Ok, run.Error);
        Assert.Equal((3, SeatComparison.Above), (run.Result!.MinimumUsers, run.Result.Comparison));
        var ops = new RecordingOperationsLog();
        var snapshot = Path.Combine(_root, "lizenznutzung.json");
        Assert.True(LicenseUsageRunner.Publish(run.Result, ops, snapshot));
        Assert.Equal([(OperationsEvent.NamedUsersExceeded, 3L)], ops.Events);
        var loaded = LicenseUsageSnapshot.Load(snapshot)!;
        Assert.Equal((3, 2, 30, true), (loaded.DistinctUsers, loaded.Seats, loaded.Days, loaded.Exceeded));
    }

    // Über die Sperre durch die Richtlinie hinaus liest die Kommandozeile das Windows-Konto
    // (WindowsIdentity) und läuft deshalb nur unter Windows weiter.
    [Fact]
    public async Task Command_is_refused_with_exit_code_5_when_the_policy_disables_it()
    {
        var registry = new TestRegistry().Set(SettingsHive.LocalMachine, LicenseUsageSettings.PolicyKeyPath, LicenseUsageSettings.EnabledValue, 0);
        var output = new StringWriter();

        var code = await LicenseUsageCommand.RunAsync(["--datei", SignInExport(), "--lizenziert", "2"], output, registry: registry);

        Assert.Equal(LicenseUsageExit.Disabled, code);
        Assert.StartsWith(LicenseUsageNotice.Title, output.ToString());
        Assert.Contains("Durch Richtlinie deaktiviert.", output.ToString());
    }
}
