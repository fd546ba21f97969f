using System.Text.Json;
using ELNERIA.Licensing.Client;
using ELNERIA.Licensing.Client.Storage;
using LorvaLin.Drive.Agent;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Licensing;
using LorvaLin.Drive.Tests.FileSystem;
using LorvaLin.Drive.Tests.Policy;

namespace LorvaLin.Drive.Tests.Agent;

// RunAsync needs the named pipe (NamedPipeServerStreamAcl, Windows only): the tests drive StartAsync and the
// dispatcher RunAsync hands to the pipe. The start stops on Linux at the Windows identity (UserPaths.CurrentSid).
public class AgentHostTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorvalin-agent-").FullName;
    private readonly FakeLog _log = new();

    private string Config()
    {
        var file = Path.Combine(_dir, "config.json");
        File.WriteAllText(file, """{ "ClientId": "", "TenantId": "" }""");
        return file;
    }

    private AgentHost Host(ITrialStore? trial = null) => new(_log, 1, Config(), new TestRegistry(), new WindowsStorageProbe(),
        new WindowsCacheRootProbe(), new DriveLicenseOptions
        {
            TrialStore = trial ?? new InMemoryTrialStore(),
            ServiceOptions = new LicenseServiceOptions { KeyStore = new InMemoryLicenseKeyStore(), StateStore = new InMemoryLicenseStateStore() },
        }, _log);

    private static async Task<AgentStatus> Status(AgentHost host, bool detail = true) =>
        (await host.HandleAsync(new AgentRequest(AgentCommand.GetStatus) { Detail = detail })).Status!;

    [Fact]
    public async Task Start_reports_its_state_in_the_subscribed_status_and_the_subscription_ends_on_Shutdown()
    {
        using var host = Host();
        await host.StartAsync("Start");

        var pushed = new TaskCompletionSource<AgentStatus>();
        var subscription = host.SubscribeAsync(r => { pushed.TrySetResult(r.Status!); return Task.CompletedTask; }, CancellationToken.None);
        var status = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((AgentState.Error, OverallState.Error), (status.State, status.Overall));
        Assert.StartsWith("Unerwarteter Fehler beim Start:", status.Message);
        Assert.Contains(_log.Events, e => e.Id == 1900 && e.Message == status.Message);
        Assert.Equal("Trial", status.License!.Status);

        Assert.True((await host.HandleAsync(new AgentRequest(AgentCommand.Shutdown))).Ok);
        await subscription.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ReloadConfiguration_starts_again()
    {
        using var host = Host();
        Assert.Equal(AgentState.Starting, (await Status(host)).State);
        Assert.True((await host.HandleAsync(new AgentRequest(AgentCommand.ReloadConfiguration))).Ok);
        for (var i = 0; i < 100 && (await Status(host, false)).State == AgentState.Starting; i++) await Task.Delay(100);
        Assert.Equal(AgentState.Error, (await Status(host, false)).State);
    }

    private sealed class BrokenTrialStore : ITrialStore
    {
        public DateTimeOffset? ReadInstallStart() => throw new IOException("Ablage nicht lesbar");
        public TrialData? ReadFile() => throw new IOException("Ablage nicht lesbar");
        public bool TryWriteFile(TrialData data) => false;
        public string Describe() => "kaputt";
    }

    [Theory]
    [InlineData(-40, "TrialExpired", true)]
    [InlineData(0, "Trial", false)]
    [InlineData(null, "Invalid", true)]   // Prüfung scheitert: nichts Neues erlaubt
    public async Task Licence_blocks_new_changes_unless_the_trial_allows_them(int? startDays, string status, bool blocked)
    {
        var trial = new InMemoryTrialStore { InstallStart = DateTimeOffset.UtcNow.AddDays(startDays ?? 0) };
        await using var f = new DriveFixture();
        using var host = Host(startDays is null ? new BrokenTrialStore() : trial);
        var services = host._services = f.Services();

        await host.MaintainAsync();

        Assert.Equal(blocked, services.LicenseWriteBlock is not null);
        var license = (await Status(host)).License!;
        Assert.Equal((status, !blocked), (license.Status, license.NewChangesAllowed));
        if (startDays is not null) Assert.NotNull(trial.File); // Beginn des Testzeitraums festgehalten
        Assert.Equal(blocked, _log.Operations.Contains(OperationsEvent.LicenseBlocksNewDrives));
    }

    [Fact]
    public async Task Cache_page_flush_and_stuck_actions_reach_the_cache_and_the_queue()
    {
        await using var f = new DriveFixture();
        var host = Host();
        host._cache = f.Cache;
        host._uploads = f.Queue;
        await using var _ = new Cleanup(() => { (host._cache, host._uploads) = (null, null); host.Dispose(); }); // Cache und Queue gehören der Fixture
        var item = f.Remote.Add("bericht.txt", "Inhalt");
        using (await f.Cache.OpenAsync(new DownloadRequest(FakeRemote.Drive, item.ItemId, item.ETag, item.Size, "X", "https://contoso/Dokumente", @"X:\bericht.txt"), default)) { }

        var page = (await host.HandleAsync(new AgentRequest(AgentCommand.GetCache))).Cache!;
        var entry = Assert.Single(page.Entries);
        Assert.Equal(("bericht.txt", "zwischengespeichert", false), (entry.Name, entry.State, entry.Protected));
        Assert.Equal(FakeRemote.Drive, Assert.Single(page.PerDrive).Drive);
        var cleared = await host.HandleAsync(new AgentRequest(AgentCommand.ClearReadCache));
        Assert.True(cleared.Ok);
        Assert.StartsWith("Read-Cache geleert", cleared.Error);
        Assert.Empty((await host.HandleAsync(new AgentRequest(AgentCommand.GetCache))).Cache!.Entries);

        f.Remote.Refuse = _ => new RemoteException(RemoteErrorKind.Locked, "Die Datei ist gesperrt (423).", 423);
        DriveFixture.Write(f.Mount(), @"\gesperrt.txt", "Inhalt");
        await f.Queue.RunOnceAsync(force: true);
        Assert.True((await host.HandleAsync(new AgentRequest(AgentCommand.FlushUploads))).Ok);
        var rows = JsonDocument.Parse((await host.HandleAsync(new AgentRequest(AgentCommand.GetStuckUploads))).Text!).RootElement;
        Assert.Equal("Locked", rows[0].GetProperty("reason").GetString());
        var id = rows[0].GetProperty("id").GetString();

        async Task<string?> Act(string action, string? stuckId) => (await host.HandleAsync(new AgentRequest(AgentCommand.StuckAction)
        { Text = JsonSerializer.Serialize(new { action, id = stuckId }) })).Text;
        Assert.Equal("Der Eintrag wurde nicht gefunden.", await Act("retry", "scope1|unbekannt"));
        Assert.StartsWith("Unbekannte Aktion", await Act("löschen", id));
        Assert.Equal("OK", await Act("retry", id));
        Assert.Empty(f.Queue.Stuck());
    }

    private sealed class Cleanup(Action action) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() { action(); return ValueTask.CompletedTask; }
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
