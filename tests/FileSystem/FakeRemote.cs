using System.Text;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.FileSystem.Persistence;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.Tests.FileSystem;

/// <summary>A document library in memory, answering as Graph does through IRemoteDriveService.</summary>
internal sealed class FakeRemote : IRemoteDriveService
{
    public const string Drive = "d1", Root = "root";
    private int _next, _version;
    public readonly Dictionary<string, (RemoteItem Item, byte[] Content)> Items = new();
    public int Downloads;
    public bool NoRanges;
    /// <summary>Error the server answers to an upload of this name (null: accepted).</summary>
    public Func<string, RemoteException?> Refuse = _ => null;

    public FakeRemote() => Put(new RemoteItem { ItemId = Root, Name = "root", IsFolder = true, IsRoot = true }, []);

    public RemoteItem Add(string name, string content) => Put(new RemoteItem { ItemId = "i" + ++_next, ParentId = Root, Name = name }, Encoding.UTF8.GetBytes(content));

    public RemoteItem Put(RemoteItem item, byte[] content)
    {
        var v = ++_version;
        item = item with { Size = content.Length, ETag = "e" + v, CTag = "c" + v, QuickXorHash = item.IsFolder ? null : QuickXorHash.Of(content), ModifiedUtc = DateTime.UtcNow, LastModifiedById = "me" };
        lock (Items) Items[item.ItemId] = (item, content);
        return item;
    }

    public RemoteItem? Named(string name) { lock (Items) return Items.Values.Select(v => v.Item).FirstOrDefault(i => i.Name == name); }
    public string Text(string name) { lock (Items) return Encoding.UTF8.GetString(Items[Named(name)!.ItemId].Content); }

    private RemoteItem Get(string id) { lock (Items) return Items.TryGetValue(id, out var v) ? v.Item : throw new RemoteException(RemoteErrorKind.NotFound, "nicht gefunden", 404); }

    public Task<RemoteItem> GetItemAsync(string driveId, string itemId, CancellationToken ct) => Task.FromResult(Get(itemId));

    public async Task<string> DownloadAsync(string driveId, string itemId, Stream destination, IProgress<long>? progress, CancellationToken ct)
    {
        Interlocked.Increment(ref Downloads);
        byte[] content; lock (Items) content = Items[itemId].Content;
        await destination.WriteAsync(content, ct);
        return Get(itemId).ETag!;
    }

    public async Task<RemoteRange> DownloadRangeAsync(string driveId, string itemId, string expectedETag, long offset, long length, Stream destination, CancellationToken ct)
    {
        if (NoRanges) throw new NotSupportedException("Bereichs-Download nicht unterstützt.");
        byte[] content; lock (Items) content = Items[itemId].Content;
        var count = (int)Math.Min(length, content.Length - offset);
        destination.Seek(offset, SeekOrigin.Begin); // as GraphDownloader: the range lands at its offset in the destination
        await destination.WriteAsync(content.AsMemory((int)offset, count), ct);
        var item = Get(itemId);
        return new RemoteRange(item.ETag!, item.Size, item.QuickXorHash!, count);
    }

    public Task<IReadOnlyList<RemoteItem>> ListChildrenAsync(string driveId, string folderId, Action<IReadOnlyList<RemoteItem>>? onPage, CancellationToken ct)
    { List<RemoteItem> page; lock (Items) page = Items.Values.Select(v => v.Item).Where(i => i.ParentId == folderId).ToList(); onPage?.Invoke(page); return Task.FromResult<IReadOnlyList<RemoteItem>>(page); }

    public Task<RemoteItem?> GetChildAsync(string driveId, string parentId, string name, CancellationToken ct)
    { lock (Items) return Task.FromResult(Items.Values.Select(v => v.Item).FirstOrDefault(i => i.ParentId == parentId && i.Name == name)); }

    public Task<RemoteItem> CreateFolderAsync(string driveId, string parentId, string name, CancellationToken ct) =>
        Task.FromResult(Put(new RemoteItem { ItemId = "i" + ++_next, ParentId = parentId, Name = name, IsFolder = true }, []));

    public async Task<RemoteItem> UploadAsync(UploadRequest request, Stream content, IUploadSessionStore session, IProgress<long>? progress, CancellationToken ct)
    {
        if (Refuse(request.Name) is { } refused) throw refused;
        using var buffer = new MemoryStream();
        await content.CopyToAsync(buffer, ct);
        var existing = request.ItemId is null ? await GetChildAsync(request.DriveId, request.ParentId, request.Name, ct) : Get(request.ItemId);
        if (request.ItemId is null && existing is not null) throw new RemoteException(RemoteErrorKind.Conflict, "nameAlreadyExists", 409);
        if (request.IfMatch is { } ifMatch && existing?.ETag != ifMatch) throw new RemoteException(RemoteErrorKind.PreconditionFailed, "ETag geändert", 412);
        return Put(existing ?? new RemoteItem { ItemId = "i" + ++_next, ParentId = request.ParentId, Name = request.Name }, buffer.ToArray());
    }

    public Task<RemoteItem> MoveAsync(string driveId, string itemId, string newParentId, string newName, CancellationToken ct)
    { lock (Items) { var (item, content) = Items[itemId]; return Task.FromResult(Put(item with { ParentId = newParentId ?? item.ParentId, Name = newName }, content)); } }

    public Task DeleteAsync(string driveId, string itemId, string? ifMatch, CancellationToken ct) { lock (Items) { Items.Remove(itemId); Deleted[itemId] = ++_version; } return Task.CompletedTask; }
    public Task<bool> HasChildrenAsync(string driveId, string itemId, CancellationToken ct) { lock (Items) return Task.FromResult(Items.Values.Any(v => v.Item.ParentId == itemId)); }
    public Task<string?> GetVersionLabelAsync(string driveId, string itemId, CancellationToken ct) => Task.FromResult<string?>(Get(itemId).ETag);
    public Task<VersioningInfo> GetVersioningAsync(RemoteTarget target, CancellationToken ct) => Task.FromResult(new VersioningInfo(true, 500));

    // ---- Delta: everything changed (ETag version) or deleted after the version in the delta link ----
    public readonly Dictionary<string, int> Deleted = new();
    public int DeltaCalls;
    /// <summary>Answers the next delta with a stale link as Graph does with 410 (history dropped).</summary>
    public bool DropHistory;
    public Task<DeltaResult> GetDeltaAsync(string driveId, string? deltaLink, CancellationToken ct)
    {
        Interlocked.Increment(ref DeltaCalls);
        if (deltaLink is not null && DropHistory) { DropHistory = false; throw new RemoteException(RemoteErrorKind.ResyncRequired, "Delta-Token abgelaufen", 410); }
        var since = deltaLink is null ? 0 : int.Parse(deltaLink);
        lock (Items)
            return Task.FromResult(new DeltaResult(Items.Values.Select(v => v.Item).Where(i => deltaLink is null || int.Parse(i.ETag![1..]) > since)
                .Concat(Deleted.Where(d => deltaLink is not null && d.Value > since).Select(d => new RemoteItem { ItemId = d.Key, Deleted = true })).ToList(),
                _version.ToString(), FullResync: deltaLink is null));
    }

    // ---- Targets: this library for any URL, one drive per group, channel, site or list entry ----
    public readonly List<string> Resolved = [];
    public static readonly RemoteTarget Library = new() { DriveId = Drive, RootItemId = Root, WebUrl = "https://contoso.sharepoint.com/sites/team/Dokumente", SiteUrl = "https://contoso.sharepoint.com/sites/team", DriveName = "Dokumente" };
    public static RemoteTarget TargetFor(string key) => Library with { DriveId = "drive-" + key, WebUrl = "https://contoso.sharepoint.com/sites/" + key + "/Dokumente" };
    private static IReadOnlyList<RemoteResult<RemoteTarget>> Targets(IEnumerable<string> keys) => keys.Select(k => new RemoteResult<RemoteTarget>(k, TargetFor(k), null)).ToList();
    public Task<RemoteTarget> ResolveAsync(string browserUrl, CancellationToken ct) { lock (Resolved) Resolved.Add(browserUrl); return Task.FromResult(Library); }
    public RemoteException? MyDriveError;
    public Task<MyDrive> ResolveMyDriveAsync(CancellationToken ct) =>
        MyDriveError is { } e ? Task.FromException<MyDrive>(e) : Task.FromResult(new MyDrive(Library with { DriveName = "OneDrive" }, Get(Root), "Erika Muster", "erika@contoso.com"));

    public List<RemoteTeam> Teams = [];
    public Dictionary<string, List<RemoteChannel>> Channels = new();
    public Task<IReadOnlyList<RemoteTeam>> GetJoinedTeamsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<RemoteTeam>>(Teams.ToList());
    public Task<RemoteTarget> ResolveGroupDriveAsync(string groupId, CancellationToken ct) => Task.FromResult(TargetFor(groupId));
    public Task<IReadOnlyList<RemoteResult<RemoteTarget>>> ResolveGroupDrivesAsync(IReadOnlyList<string> groupIds, CancellationToken ct) => Task.FromResult(Targets(groupIds));
    public Task<IReadOnlyList<RemoteResult<IReadOnlyList<RemoteChannel>>>> GetTeamChannelsAsync(IReadOnlyList<string> groupIds, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<RemoteResult<IReadOnlyList<RemoteChannel>>>>(groupIds.Select(g => new RemoteResult<IReadOnlyList<RemoteChannel>>(g, Channels.GetValueOrDefault(g) ?? [], null)).ToList());
    public Task<IReadOnlyList<RemoteResult<RemoteTarget>>> ResolveChannelFoldersAsync(IReadOnlyList<(string GroupId, string ChannelId)> channels, CancellationToken ct) => Task.FromResult(Targets(channels.Select(c => c.ChannelId)));

    public List<RemoteSite> Sites = [];
    public Task<SiteSearchResult> SearchSitesAsync(SiteTypes types, CancellationToken ct) => Task.FromResult(new SiteSearchResult(Sites.ToList(), false, "*"));
    public Task<IReadOnlyList<RemoteResult<RemoteTarget>>> ResolveSiteDrivesAsync(IReadOnlyList<string> siteIds, CancellationToken ct) => Task.FromResult(Targets(siteIds));
    public Task<IReadOnlySet<string>> GetMyGroupIdsAsync(CancellationToken ct) => Task.FromResult<IReadOnlySet<string>>(new HashSet<string>());
    public Task<bool> IsSiteMemberAsync(string siteUrl, CancellationToken ct) => Task.FromResult(true);

    public List<RemoteListItem> ListItems = [];
    public Task<ListQueryResult> QueryListItemsAsync(ListQuery query, CancellationToken ct) => Task.FromResult(new ListQueryResult(ListItems.ToList(), "<View/>", "list1", "Kundenakten", false));
    public Task<RemoteTarget> ResolveEntryUrlAsync(string url, CancellationToken ct) => Task.FromResult(TargetFor(SiteSearchSource.UrlSlug(url)));
}

internal sealed class FakeLog : IActivityLog, IEventLogWriter, IOperationsLog
{
    public readonly List<LogEntry> Entries = [];
    public readonly List<(int Id, string Message)> Events = [];
    public readonly List<OperationsEvent> Operations = [];
    public bool DebugEnabled { get; set; }
    public void Write(LogEntry entry) { lock (Entries) Entries.Add(entry); }
    public void SetUpn(string upn) { }
    public void Write(int eventId, LogSeverity severity, string message) { lock (Events) Events.Add((eventId, message)); }
    public void Write(OperationsEvent id, LogSeverity severity, string message, long? count = null, long? bytes = null) { lock (Operations) Operations.Add(id); }
}

/// <summary>Temp folder with the cache database, read cache, journal and an upload queue over a <see cref="FakeRemote"/>.</summary>
internal sealed class DriveFixture : IAsyncDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("lorvalin-fs-").FullName;
    public readonly FakeRemote Remote = new();
    public readonly FakeLog Log = new();
    public readonly NoticeBoard Notices = new();
    public readonly ReadCache Cache;
    public readonly UploadQueue Queue;
    public readonly JournalContext Context = new("scope1", FakeRemote.Drive, FakeRemote.Root, "X", "https://contoso.sharepoint.com/sites/team/Dokumente", "Dokumente");

    public DriveFixture(int quotaMB = 100)
    {
        CacheDbContext.Initialize(Path.Combine(Dir, "cache.db"));
        JournalStore.InitializeFile(Journal);
        Cache = new ReadCache(Path.Combine(Dir, "cache"), Path.Combine(Dir, "cache.db"), Remote, Log, quotaMB, 30);
        Queue = new UploadQueue(Remote, Cache, new JournalStore(Journal), Log, Log, Notices, Path.Combine(Dir, "staging"),
            () => Path.Combine(Dir, "sicherung"), () => "Tester") { Quiet = TimeSpan.Zero, Operations = Log };
    }

    public string Journal => Path.Combine(Dir, "journal.db");

    /// <summary>What the agent hands every drive session, over this fixture.</summary>
    public MountServices Services() => new()
    {
        Remote = Remote, Cache = Cache, Store = new DirectoryStore(Path.Combine(Dir, "cache.db")), Log = Log, EventLog = Log,
        JournalDatabase = Path.Combine(Dir, "cache.db"), Uploads = Queue, Notices = Notices, Operations = Log, AllowWrite = true,
    };

    /// <summary>Mounts the library: the tree from the remote, the namespace from the queue.</summary>
    public LocalNamespace Mount(List<TreeChange>? changes = null)
    {
        var tree = new DirectoryTree(FakeRemote.Root);
        lock (Remote.Items) tree.Apply(Remote.Items.Values.Select(v => v.Item).ToList(), false);
        return Queue.Register(Context, tree, "X:", c => { lock (changes ?? []) changes?.AddRange(c); });
    }

    /// <summary>Writes a file the way the drive does: create (if new), open for writing, write, close.</summary>
    public static void Write(LocalNamespace ns, string path, string text)
    {
        if (ns.Find(path) is null) ns.Create(path, false, Guid.NewGuid(), "test");
        var node = ns.BeginWrite(path, Guid.NewGuid());
        ns.WriterStarted(node.Key);
        var staging = ns.EnsureStaging(node, true, () => null!);
        File.WriteAllText(staging, text);
        ns.Written(node, new FileInfo(staging).Length);
        ns.Flush(node);
        ns.WriterEnded(node.Key);
    }

    public async ValueTask DisposeAsync()
    {
        await Queue.DisposeAsync();
        Cache.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
