using System.Text.Json;
using ELNERIA.Licensing.Client;
using ELNERIA.Licensing.Client.Storage;
using LorvaLin.Drive.AdminKit;
using LorvaLin.Drive.Agent;
using LorvaLin.Drive.Agent.Session;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.FileSystem.Capacity;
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

    private string Config(string more)
    {
        var file = Path.Combine(_dir, "config.json");
        File.WriteAllText(file, $$"""{ "ClientId": "", "TenantId": ""{{more}} }""");
        return file;
    }

    private AgentHost Host(ITrialStore? trial = null, string config = "", IVolumeProbe? volume = null) =>
        new(_log, 1, Config(config), new TestRegistry(), new WindowsStorageProbe(),
        new WindowsCacheRootProbe(), new DriveLicenseOptions
        {
            TrialStore = trial ?? new InMemoryTrialStore(),
            ServiceOptions = new LicenseServiceOptions { KeyStore = new InMemoryLicenseKeyStore(), StateStore = new InMemoryLicenseStateStore() },
        }, _log, volume);

    private static async Task<AgentStatus> Status(AgentHost host, bool detail = true) =>
        (await host.HandleAsync(new AgentRequest(AgentCommand.GetStatus) { Detail = detail })).Status!;

    [Fact]
    public async Task After_the_start_the_subscribed_status_carries_the_licence_and_the_subscription_ends_on_Shutdown()
    {
        using var host = Host();
        await host.StartAsync("Start");

        var pushed = new TaskCompletionSource<AgentStatus>();
        var subscription = host.SubscribeAsync(r => { pushed.TrySetResult(r.Status!); return Task.CompletedTask; }, CancellationToken.None);
        var status = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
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

    [Fact]
    public async Task Maintenance_tries_a_deferred_switch_again_until_a_start_no_longer_defers_it()
    {
        using var host = Host();
        host._deferredSwitch = true; // ein Start hat die Umstellung wegen geöffneter Dateien zurückgestellt
        await host.MaintainAsync();
        await host.MaintainAsync();
        Assert.Equal(AgentState.Error, (await Status(host, false)).State); // neu gestartet (unter Linux bis zur Windows-Identität)
        Assert.Single(_log.Events, e => e.Id == 1900); // dieser Start hat nichts zurückgestellt: kein weiterer Versuch
    }

    [Fact]
    public async Task Maintenance_posts_one_notice_once_the_oldest_change_waits_longer_than_PendingNotifyMinutes()
    {
        await using var f = new DriveFixture();
        var (host, cleanup) = await Started(f, """, "PendingNotifyMinutes": 10""");
        await using var _ = cleanup;
        var ns = f.Mount();
        DriveFixture.Write(ns, @"\neu.txt", "Hallo");
        await host.MaintainAsync(); // eben geändert: noch kein Hinweis

        Assert.Single(ns.PendingItems()).Node.LastChangeUtc = DateTime.UtcNow.AddMinutes(-11);
        await host.MaintainAsync();
        await host.MaintainAsync(); // derselbe Stau: kein zweiter Hinweis
        var notice = Assert.Single((await Status(host)).Notices, n => n.Kind == "UploadProblem");
        Assert.StartsWith("1 Änderung(en) konnten seit mehr als 10 Minuten", notice.Message);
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
        Assert.Equal("Datei in SharePoint gesperrt bzw. ausgecheckt", rows[0].GetProperty("reason").GetString()); // wie StuckRow der Konfigurations-App
        var id = rows[0].GetProperty("id").GetString();

        async Task<string?> Act(string action, string? stuckId) => (await host.HandleAsync(new AgentRequest(AgentCommand.StuckAction)
        { Text = JsonSerializer.Serialize(new { action, id = stuckId }) })).Text;
        Assert.Equal("Der Eintrag wurde nicht gefunden.", await Act("retry", "scope1|unbekannt"));
        Assert.StartsWith("Unbekannte Aktion", await Act("löschen", id));
        Assert.Equal("OK", await Act("retry", id));
        Assert.Empty(f.Queue.Stuck());
    }

    /// <summary>Started as far as Linux lets it (the configuration is loaded), with the fixture's queue.</summary>
    private async Task<(AgentHost Host, IAsyncDisposable Cleanup)> Started(DriveFixture f, string config = "")
    {
        var host = Host(config: config);
        await host.StartAsync("Start");
        host._uploads = f.Queue;
        return (host, new Cleanup(() => { host._uploads = null; host.Dispose(); })); // die Queue gehört der Fixture
    }

    [Fact] // ohne Computerrichtlinie „Not-Aus erlauben“: abgelehnt, nichts verändert
    public async Task Admin_stop_preview_counts_the_stuck_uploads_and_the_emergency_stop_is_refused_without_the_machine_policy()
    {
        await using var f = new DriveFixture();
        var (host, cleanup) = await Started(f);
        await using var _ = cleanup;
        f.Remote.Refuse = name => new RemoteException(RemoteErrorKind.Locked, "Die Datei ist gesperrt (423).", 423);
        DriveFixture.Write(f.Mount(), @"\gesperrt.txt", "Inhalt");
        await f.Queue.RunOnceAsync(force: true);

        async Task<string> Admin(AgentCommand command, object? dto = null) => (await host.HandleAdminAsync(new AgentRequest(command)
        { Text = dto is null ? null : JsonSerializer.Serialize(dto, IpcJson.Options), CallerSid = "S-1-5-21-9" })).Text!;
        Assert.EndsWith("1 ungesendete Änderung(en), 1 hängend", await Admin(AgentCommand.AdminStatus));
        // So wie AdminChannel (AdminKit, Kommandozeile) sendet und liest.
        var scope = new StopRequestDto { DriveLetter = "X", QuarantineRoot = Path.Combine(_dir, "quarantaene") };
        var preview = JsonSerializer.Deserialize<PreviewResult>(await Admin(AgentCommand.AdminStopPreview, scope), IpcJson.Options)!;
        Assert.Equal((1, 6L, "X"), (preview.Count, preview.Bytes, Assert.Single(preview.Drives)));
        var stop = JsonSerializer.Deserialize<AdminResult>(await Admin(AgentCommand.AdminEmergencyStop, scope with { ConfirmedCount = preview.Count, Reason = "Test" }), IpcJson.Options)!;

        Assert.Equal((false, 1), (stop.Ok, f.Queue.PendingTotal));
        Assert.StartsWith("Der Not-Aus ist auf diesem Computer nicht freigegeben", stop.Error);
        Assert.False(Directory.Exists(scope.QuarantineRoot));
    }

    [Fact]
    public async Task PrepareUpdate_check_answers_whether_uploads_are_pending_and_otherwise_uploads_them_before_stopping()
    {
        await using var f = new DriveFixture();
        var (host, cleanup) = await Started(f);
        await using var _ = cleanup;
        DriveFixture.Write(f.Mount(), @"\neu.txt", "Hallo");
        var running = host.SubscribeAsync(r => Task.CompletedTask, CancellationToken.None);

        async Task<UpdateReadinessDto> Prepare(string? text) => JsonSerializer.Deserialize<UpdateReadinessDto>(
            (await host.HandleAdminAsync(new AgentRequest(AgentCommand.AdminPrepareUpdate) { Text = text })).Text!, IpcJson.Options)!;
        Assert.Equal(new UpdateReadinessDto(true, "1 ungesendete Änderung(en) werden vor dem Beenden hochgeladen; was nicht fertig wird, bleibt im Journal."),
            await Prepare("check"));
        Assert.DoesNotContain(_log.Events, e => e.Id == 1800); // nur abgefragt

        Assert.True((await Prepare(null)).Accepted);
        f.Queue.Start();
        await running.WaitAsync(TimeSpan.FromSeconds(20)); // beendet, nachdem hochgeladen ist
        Assert.Equal("Hallo", f.Remote.Text("neu.txt"));
        Assert.Contains(_log.Events, e => e.Id == 1800);
    }

    [Fact]
    public async Task Logoff_drain_waits_for_pending_uploads_within_its_limit()
    {
        await using var f = new DriveFixture();
        var (host, cleanup) = await Started(f, """, "LogoffUploadSeconds": 1""");
        await using var _ = cleanup;
        DriveFixture.Write(f.Mount(), @"\neu.txt", "Hallo");

        var logoff = host.Logoff();
        var plan = logoff.Plan();
        Assert.Equal((1, 5L, true), (plan.Count, plan.Bytes, plan.Wait));
        Assert.Equal(LogoffOutcome.TimedOut, (await logoff.RunAsync(plan, CancellationToken.None)).Outcome); // Warteschlange steht
        f.Queue.Start();
        Assert.Equal(LogoffOutcome.Finished, (await logoff.RunAsync(plan, CancellationToken.None)).Outcome);
        Assert.Equal("Hallo", f.Remote.Text("neu.txt"));
    }

    [Fact]
    public async Task Logoff_empties_the_read_cache_when_ClearReadCacheOnLogoff_is_on()
    {
        await using var f = new DriveFixture();
        var (host, cleanup) = await Started(f, """, "ClearReadCacheOnLogoff": 1""");
        await using var _ = cleanup;
        host._cache = f.Cache;
        await using var fixtureCache = new Cleanup(() => host._cache = null); // der Cache gehört der Fixture
        var item = f.Remote.Add("bericht.txt", "Inhalt");
        using (await f.Cache.OpenAsync(new DownloadRequest(FakeRemote.Drive, item.ItemId, item.ETag, item.Size, "X", "https://contoso/Dokumente", @"X:\bericht.txt"), default)) { }

        var running = host.SubscribeAsync(r => Task.CompletedTask, CancellationToken.None);
        var ending = Task.Run(() => host.EndSession(true)); // wartet zuletzt bis zu 15 s auf die Laufschleife, die es hier nicht gibt
        await running.WaitAsync(TimeSpan.FromSeconds(10)); // endet mit dem Beenden, nach dem Leeren
        Assert.Empty((await host.HandleAsync(new AgentRequest(AgentCommand.GetCache))).Cache!.Entries);
    }

    private sealed class Volume : IVolumeProbe
    {
        public long FreeBytes(string path) => 25L << 30;
        public long TotalBytes(string path) => 100L << 30;
    }

    [Fact]
    public async Task ConfigureCapacity_lets_the_guard_refuse_writes_at_the_reserve_of_the_cache_volume()
    {
        await using var f = new DriveFixture();
        using var host = Host(volume: new Volume());
        var services = host._services = f.Services();
        var layout = StorageLayout.Legacy(new UserPaths(_dir, _dir, "S-1-5-21-1"), "Test");

        host.ConfigureCapacity(new MachineSettings(), layout); // Reserve 20 GB, Budget 20 % von 100 GB
        var guard = services.Capacity!;
        Assert.NotNull(services.Quota);
        Assert.Equal(WriteDecision.Allow, guard.BeforeWrite(1L << 30, 1L << 30));
        Assert.Equal("Volume-Reserve erreicht", guard.BeforeWrite(5L << 30, 5L << 30).Reason);

        host.ConfigureCapacity(new MachineSettings { ReservePercent = 0, ReserveMinGB = 0 }, layout); // neue Richtlinie, derselbe Schutz
        Assert.Same(guard, services.Capacity);
        Assert.False(guard.BeforeWrite(5L << 30, 5L << 30).DiskFull);
    }

    [Fact]
    public async Task ConfigureCapacity_lets_the_read_cache_evict_down_to_the_budget_room_unsent_data_leaves()
    {
        await using var f = new DriveFixture();
        using var host = Host(volume: new Volume());
        var services = host._services = f.Services();
        host.ConfigureCapacity(new MachineSettings { CacheBudgetGB = 1, ReservePercent = 0, ReserveMinGB = 0 }, StorageLayout.Legacy(new UserPaths(_dir, _dir, "S-1-5-21-1"), "Test"));
        var item = f.Remote.Add("bericht.txt", "Inhalt");
        using (await f.Cache.OpenAsync(new DownloadRequest(FakeRemote.Drive, item.ItemId, item.ETag, item.Size, "X", "https://contoso/Dokumente", @"X:\bericht.txt"), default)) { }

        services.Capacity!.BeforeWrite(1L << 30, (1L << 30) - 1); // Ungesendetes lässt vom Budget (1 GB) ein Byte
        await f.Cache.EnforceLimitsAsync(default); // Kontingent 100 MB
        Assert.Empty((await f.Cache.ListAsync(null, null, false, 0, 10, default)).Page);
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
