using System.Text;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.FileSystem;

namespace LorvaLin.Drive.Tests.FileSystem;

/// <summary>
/// Drive sessions as the agent starts them. VirtualDrive creates its CBFS object through CbfsLicensing in the
/// constructor, so mounting ends at the runtime key check; what lies below it is reached through the shared scope.
/// </summary>
public class DriveSessionTests
{
    private const string Url = "https://contoso.sharepoint.com/sites/team/Dokumente/Forms/AllItems.aspx";

    private static List<string> Lines(IEnumerable<TreeChange> changes) => changes.Select(c => $"{c.Kind} {c.Path}").Order(StringComparer.Ordinal).ToList();

    [Fact]
    public async Task Mounting_by_url_resolves_and_loads_the_library_then_stops_at_the_key_check_and_writes_reach_the_upload_queue()
    {
        await using var f = new DriveFixture();
        f.Remote.Add("alt.txt", "1");
        f.Remote.Add("weg.txt", "2");
        var services = f.Services();
        await using var session = new DriveSession(new DriveMapping { Letter = "P", Url = Url, DisplayName = "Projekte" }, services);

        await session.StartAsync();

        Assert.Equal(Url, Assert.Single(f.Remote.Resolved));
        Assert.Equal((DriveState.Error, 3), (session.Status.State, session.Status.ItemCount));
        Assert.EndsWith(CbfsRuntimeKey.MissingMessage, session.Status.Message);
        Assert.Contains(f.Log.Events, e => e.Id == 1400);
        Assert.Equal(3, (await services.Store.LoadAsync(FakeRemote.Library, default)).Items.Count);

        // Eine zweite Ansicht teilt die geladene Bibliothek; Schreiben, Umbenennen und Löschen gehen in die Warteschlange.
        using var lease = services.Scopes.Acquire(FakeRemote.Library, "Q", "Projekte", Url, "Q:");
        var ns = lease.Scope.Namespace;
        ns.PatternWindow = TimeSpan.Zero; // kein Warten auf ein Speichermuster
        DriveFixture.Write(ns, @"\neu.txt", "Hallo");
        ns.Rename(@"\alt.txt", @"\umbenannt.txt", Guid.NewGuid(), "test");
        ns.Delete(@"\weg.txt", Guid.NewGuid(), "test");
        Assert.Equal(3, session.PendingUploads);

        await f.Queue.RunOnceAsync(force: true);

        Assert.Equal(("Hallo", "1"), (f.Remote.Text("neu.txt"), f.Remote.Text("umbenannt.txt")));
        Assert.Equal((null, null), (f.Remote.Named("alt.txt"), f.Remote.Named("weg.txt")));
        Assert.Equal(0, session.PendingUploads);
    }

    [Fact]
    public async Task Delta_sync_reports_remote_changes_to_the_views_skips_while_recent_and_rereads_everything_after_410()
    {
        await using var f = new DriveFixture();
        var alt = f.Remote.Add("alt.txt", "1");
        var weg = f.Remote.Add("weg.txt", "2");
        var services = f.Services();
        using var lease = services.Scopes.Acquire(FakeRemote.Library, "P", "Projekte", Url, "P:");
        var changes = new List<TreeChange>();
        lease.Notifier = c => { lock (changes) changes.AddRange(c); };
        await lease.Scope.EnsureLoadedAsync(null, default);

        var neu = f.Remote.Add("neu.txt", "3");
        f.Remote.Put(alt with { Name = "umbenannt.txt" }, "1"u8.ToArray());
        await f.Remote.DeleteAsync(FakeRemote.Drive, weg.ItemId, null, default);
        var calls = f.Remote.DeltaCalls;
        await lease.Scope.SyncAsync(null, notify: true, default, throttleInterval: TimeSpan.FromMinutes(1));
        Assert.Equal(calls, f.Remote.DeltaCalls);

        await lease.Scope.SyncAsync(null, notify: true, default, throttleInterval: TimeSpan.Zero);
        Assert.Equal([@"Added \neu.txt", @"Added \umbenannt.txt", @"Removed \alt.txt", @"Removed \weg.txt"], Lines(changes));

        // 410: der Server hat den Verlauf verworfen; was im vollständigen Bestand fehlt, verschwindet.
        changes.Clear();
        lock (f.Remote.Items) f.Remote.Items.Remove(neu.ItemId);
        f.Remote.DropHistory = true;
        await lease.Scope.SyncAsync(null, notify: true, default);
        Assert.Equal([@"Removed \neu.txt"], Lines(changes));
        Assert.Equal(2, (await services.Store.LoadAsync(FakeRemote.Library, default)).Items.Count);
    }

    [Fact]
    public void OneDrive_plan_blocks_for_a_taken_letter_or_by_sync_client_policy_warns_or_goes()
    {
        var s = new OneDriveSettings { Letter = "O" };
        var taken = OneDriveOptions.Plan(s, [new DriveMapping { Letter = "O", Url = Url }], new TeamsSettings(), false);
        var policy = OneDriveOptions.Plan(s with { SyncClientMode = SyncClientMode.DoNotMount }, [], new TeamsSettings(), true);
        var warn = OneDriveOptions.Plan(s, [], new TeamsSettings(), true);
        var go = OneDriveOptions.Plan(s with { SyncClientMode = SyncClientMode.DoNotMount }, [], new TeamsSettings(), false);

        Assert.Equal((true, true), (taken.BlockedReason is not null, taken.BlockedIsError));
        Assert.Equal((true, false), (policy.BlockedReason is not null, policy.BlockedIsError));
        Assert.Equal((null, OneDriveOptions.SyncClientWarningText), (warn.BlockedReason, warn.SyncClientWarning));
        Assert.Equal((null, null), (go.BlockedReason, go.SyncClientWarning));
    }

    [Fact]
    public async Task OneDrive_is_skipped_when_blocked_or_not_provisioned_and_otherwise_loads_on_demand_and_reads_remote_content()
    {
        await using var f = new DriveFixture();
        var folder = f.Remote.Put(new RemoteItem { ItemId = "f1", ParentId = FakeRemote.Root, Name = "Ordner", IsFolder = true }, []);
        f.Remote.Put(new RemoteItem { ItemId = "f2", ParentId = folder.ItemId, Name = "a.txt" }, "Inhalt"u8.ToArray());
        var services = f.Services();
        var settings = new OneDriveSettings { Letter = "O" };

        await using (var blocked = new DriveSession(OneDriveOptions.Plan(settings with { SyncClientMode = SyncClientMode.DoNotMount }, [], new TeamsSettings(), true), services))
        {
            await blocked.StartAsync();
            Assert.Equal(DriveState.Skipped, blocked.Status.State);
        }
        f.Remote.MyDriveError = new RemoteException(RemoteErrorKind.NotProvisioned, "mySiteNotFound", 404);
        await using (var early = new DriveSession(OneDriveOptions.Plan(settings, [], new TeamsSettings(), false), services))
        {
            await early.StartAsync();
            Assert.Equal((DriveState.Skipped, false), (early.Status.State, early.NeedsRetry));
        }
        Assert.Equal([1422, 1420], f.Log.Events.Select(e => e.Id));
        Assert.Empty(f.Remote.Resolved);

        f.Remote.MyDriveError = null;
        await using var me = new DriveSession(OneDriveOptions.Plan(settings, [], new TeamsSettings(), true), services);
        await me.StartAsync();
        Assert.Equal(("OneDrive – Erika Muster", OneDriveOptions.SyncClientWarningText), (me.Status.Label, me.Status.Hint));
        Assert.EndsWith(CbfsRuntimeKey.MissingMessage, me.Status.Message);

        // Unterhalb der Callbacks: Ordner auflisten und Datei über den Read-Cache lesen.
        using var lease = services.Scopes.Acquire(FakeRemote.Library, "O", "OneDrive", "/me/drive", "O:", isSelf: true);
        if (await lease.Scope.BeginListAsync(@"\Ordner", default) is { } listing) await listing;
        var file = Assert.Single(lease.Scope.Namespace.List(@"\Ordner")!);
        using var cached = await f.Cache.OpenAsync(new DownloadRequest(FakeRemote.Drive, file.RemoteId!, file.ETag, file.Size, "O",
            lease.Scope.TargetUrl, @"O:\Ordner\a.txt"), default, streaming: true);
        var buffer = new byte[cached.Size];
        cached.Read(0, buffer);
        Assert.Equal("Inhalt", Encoding.UTF8.GetString(buffer));
    }
}
