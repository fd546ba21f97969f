/*
 * Core state of the upload queue. _regs holds one Registration per target scope: its
 * LocalNamespace, a Gate that serializes work on that scope, mount state, a tree-change callback
 * and the stage of the name/length cleanup. _wake is released by namespace changes and by admin
 * actions. _inFlight tracks parallel content transfers by "scope|key", and _ownUploads remembers
 * the version and editor of our last upload per item. Start registers every scope found in the
 * journal and starts the loop once. Register and Unregister attach and detach mounts, and
 * DisposeAsync cancels the loop and waits a bounded time for it and for running transfers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;
using ELNERIA.Transfer;

namespace LorvaLin.Drive.FileSystem.Write;

/// <summary>
/// Überträgt lokale Änderungen nach SharePoint: je Zielkontext eine Registrierung mit eigenem Namespace, Ruhezeit,
/// parallele Inhaltsübertragungen, Konfliktkopie bei gleichzeitiger Änderung, Prüfsummenprüfung und Sicherung
/// nicht übertragbarer Inhalte. Der Loop arbeitet alle registrierten Namespaces ab.
/// </summary>
public sealed partial class UploadQueue : IAsyncDisposable
{
    /// <summary>
    /// Upper bound on how long the loop sleeps without a wake signal.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);
    /// <summary>
    /// File name of the CSV list written into each backup folder.
    /// </summary>
    public const string ManifestFileName = "Sicherungsliste.csv";

    /// <summary>
    /// Per-scope state. It lives as long as the scope is mounted, and after unmounting until
    /// nothing is pending.
    /// </summary>
    private sealed class Registration(LocalNamespace ns)
    {
        public LocalNamespace Ns { get; } = ns;
        /// <summary>
        /// Held by ProcessAsync and by EmergencyStopAsync.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1); // serialisiert die Verarbeitung eines Zielkontexts
        /// <summary>
        /// Set by Register and cleared by Unregister. It decides whether path lengths are checked
        /// and whether the sweep may remove the registration.
        /// </summary>
        public bool Mounted;
        /// <summary>
        /// Tree-change callback of the mounted view; null while unmounted.
        /// </summary>
        public Action<IEnumerable<TreeChange>>? Notify;
        // 0 = ungeprüft, 1 = Namen geprüft, 2 = Namen und Pfadlänge geprüft.
        public int Cleanup;
    }

    /// <summary>
    /// Keyed by scope with ordinal comparison.
    /// </summary>
    private readonly ConcurrentDictionary<string, Registration> _regs = new(StringComparer.Ordinal);
    private readonly IRemoteDriveService _remote;
    private readonly ReadCache _cache;
    private readonly JournalStore _journal;
    private readonly IActivityLog _log;
    private readonly IEventLogWriter _eventLog;
    private readonly NoticeBoard _notices;
    private readonly string _stagingRoot;
    /// <summary>
    /// Evaluated on each backup, so the backup location can change while running.
    /// </summary>
    private readonly Func<string> _backupDirectory;
    private readonly Func<string> _userName;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts at zero with no maximum. Each Release lets one wait return, so several signals give
    /// several back-to-back passes.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    /// <summary>
    /// Completion task of each running parallel transfer, by flight key; removed when the transfer
    /// ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed "driveId|itemId"; written by FinishUploadAsync and read by IsOwnPostProcessingAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string? Version, string? ModifiedBy)> _ownUploads = new(StringComparer.Ordinal);
    private Task? _loop;
    /// <summary>
    /// Volatile because FlushNow and RetryStuck set it from other threads while the loop reads and
    /// clears it.
    /// </summary>
    private volatile bool _force;
    /// <summary>
    /// Starts at construction time, so the first sweep happens about 30 s later.
    /// </summary>
    private DateTime _lastSweep = DateTime.UtcNow;
    /// <summary>
    /// Thrown when the content to upload is no longer available in the wanted version.
    /// </summary>
    private sealed class LostContentException(string message) : Exception(message);
    /// <summary>
    /// Thrown by Snapshot; HandleError turns it into a retry after 2 s.
    /// </summary>
    private sealed class SnapshotChangedException() : Exception("Die Datei wurde während der Upload-Vorbereitung geändert.");
    /// <summary>
    /// The uploaded item plus the file the read cache may import, or null.
    /// </summary>
    private readonly record struct Uploaded(RemoteItem Item, string? CacheSource);

    /// <summary>Upload-Session, die im Journal des Knotens überdauert; gültig nur, solange ihre Inhaltsbindung übereinstimmt.</summary>
    private sealed class JournalUploadSession(LocalNamespace ns, OverlayNode node, bool firstUpload, string binding) : IUploadSessionStore
    {
        /// <summary>
        /// A stored session is handed out only when its binding matches the content being uploaded;
        /// otherwise the upload starts a new session.
        /// </summary>
        public string? SessionUrl => ns.Locked(() => string.Equals(node.UploadSessionBinding, binding, StringComparison.Ordinal) ? node.UploadSessionUrl : null);
        /// <summary>
        /// Only a first upload can be aborted, namely when its node became obsolete meanwhile.
        /// </summary>
        public bool AbortRequested => firstUpload && ns.FirstUploadObsolete(node);
        /// <summary>
        /// Persists the session URL with its binding. Clearing the URL also clears the binding and
        /// the confirmed offset.
        /// </summary>
        public void Save(string? sessionUrl)
        {
            ns.Locked(() =>
            {
                node.UploadSessionUrl = sessionUrl;
                node.UploadSessionBinding = sessionUrl == null ? null : binding;
                if (sessionUrl == null) node.UploadSessionOffset = null;
            });
            ns.SaveState(node);
        }
        /// <summary>
        /// Persists the confirmed offset only when a session exists and the offset actually
        /// changed, which avoids redundant saves.
        /// </summary>
        public void Confirmed(long offset)
        {
            if (ns.Locked(() =>
            {
                if (node.UploadSessionUrl == null || node.UploadSessionOffset == offset) return false;
                node.UploadSessionOffset = offset;
                return true;
            })) ns.SaveState(node);
        }
    }

    /// <summary>
    /// Quiet period after the last change before an item is sent; ProcessLockedAsync copies it into
    /// each namespace.
    /// </summary>
    public TimeSpan Quiet { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Init-only, so a custom scheduler must be set at construction.
    /// </summary>
    public TransferScheduler Scheduler { get; init; } = new(new TransferOptions(), null, null);

    public UploadQueue(IRemoteDriveService remote, ReadCache cache, JournalStore journal, IActivityLog log, IEventLogWriter eventLog, NoticeBoard notices,
        string stagingRoot, Func<string> backupDirectory, Func<string> userName)
    {
        _remote = remote; _cache = cache; _journal = journal;
        _log = log; _eventLog = eventLog; _notices = notices; _stagingRoot = stagingRoot;
        _backupDirectory = backupDirectory; _userName = userName;
        // Lets the read cache ask which files pending nodes still need.
        _cache.PinnedFiles = PinnedCacheFiles;
    }

    /// <summary>Cache-Dateien, die von ausstehenden Knoten noch gebraucht werden.</summary>
    private HashSet<string> PinnedCacheFiles()
    {
        // Union across all registrations, compared case-insensitively.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in _regs.Values) result.UnionWith(r.Ns.PinnedCacheFiles());
        return result;
    }

    public int InFlight => _inFlight.Count;
    public JournalStore Journal => _journal;
    /// <summary>
    /// Registers every scope known to the journal as unmounted, so leftover changes are sent even
    /// before a drive is mounted. The loop is started at most once.
    /// </summary>
    public void Start(bool runLoop = true)
    {
        foreach (var ctx in _journal.Scopes()) GetOrCreate(ctx, null, null); // bestehende Zielkontexte aus dem Journal
        if (runLoop && _loop == null) _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    /// <summary>Laufender Mount registriert den Zielkontext; Änderungen werden den Ansichten gemeldet.</summary>
    public LocalNamespace Register(JournalContext ctx, DirectoryTree tree, string? localPrefix, Action<IEnumerable<TreeChange>>? notify)
    {
        // The same target mounted under another prefix is refused; re-registering under the same
        // prefix is allowed.
        var busy = MountedElsewhere(ctx.Scope, localPrefix);
        if (busy != null) throw new ScopeInUseException(busy);
        var r = GetOrCreate(ctx, tree, localPrefix);
        // The tree is attached again even for a registration that already exists.
        r.Ns.AttachRemote(tree, ctx); // Baum auch beim Anhängen eines bereits bekannten Ziels erneuern
        r.Ns.LocalPrefix = localPrefix;
        r.Mounted = true; r.Notify = notify;
        return r.Ns;
    }

    /// <summary>Dasselbe Ziel darf nur unter einem Präfix eingehängt sein: Ist es woanders eingehängt, nennt
    /// die Antwort dessen Präfix; unter dem eigenen Präfix ist es zulässig.</summary>
    public string? MountedElsewhere(string scope, string? localPrefix)
    {
        // Returns null when the scope is unknown, not mounted or mounted under the same prefix,
        // compared case-insensitively.
        if (!_regs.TryGetValue(scope, out var r) || !r.Mounted || string.Equals(r.Ns.LocalPrefix, localPrefix, StringComparison.OrdinalIgnoreCase)) return null;
        return r.Ns.LocalPrefix;
    }

    /// <summary>Ein registrierter Zielkontext wird ausgehängt; steht nichts mehr aus, wird er aufgelöst.</summary>
    public void Unregister(string scope)
    {
        // Unknown scopes are ignored.
        if (!_regs.TryGetValue(scope, out var r)) return;
        r.Mounted = false; r.Notify = null;
        // A registration with pending items stays, so the loop still sends them; the sweep removes
        // it once it is empty.
        if (r.Ns.PendingCount == 0) _regs.TryRemove(scope, out _);
    }

    /// <summary>Liefert bzw. erzeugt die Registrierung desselben Zielkontexts.</summary>
    private Registration GetOrCreate(JournalContext ctx, DirectoryTree? tree, string? prefix) =>
        _regs.GetOrAdd(ctx.Scope, _ =>
        {
            var ns = new LocalNamespace(tree ?? new DirectoryTree(ctx.RootItemId), _journal, ctx, _stagingRoot, _log) { QuietPeriod = Quiet };
            // Without a prefix the drive letter with a colon is used, e.g. "X:".
            ns.LocalPrefix = prefix ?? ctx.DriveLetter + ":"; // ohne Präfix: Laufwerksbuchstabe
            // Every namespace change wakes the loop.
            ns.Changed += () => _wake.Release();
            // Lets the namespace back up a node's unsent content; returns null when the node has
            // no staging file.
            ns.SaveUnsent = (n, path, reason) => n.StagingFile is { } staging ? SaveCopy(ns.Context, n, staging, path, reason, null) : null;
            return new Registration(ns);
        });

    public int PendingCount(string scope) => _regs.TryGetValue(scope, out var r) ? r.Ns.PendingCount : 0;

    public int PendingTotal => _regs.Values.Sum(r => r.Ns.PendingCount);

    /// <summary>
    /// Counts pending items plus content held on other hosts for all registrations of that drive
    /// id.
    /// </summary>
    public int PendingForDrive(string driveId) =>
        _regs.Values.Where(r => string.Equals(r.Ns.Context.DriveId, driveId, StringComparison.OrdinalIgnoreCase))
            .Sum(r => r.Ns.PendingCount + r.Ns.Elsewhere.Count);

    public int ElsewhereTotal => _regs.Values.Sum(r => r.Ns.Elsewhere.Count);

    /// <summary>Anzahl und Bytes der ausstehenden Einträge, deren Inhalt vorhanden ist.</summary>
    public (int Count, long Bytes) Uploadable()
    {
        // Pending items whose content is present, with their total bytes.
        var items = _regs.Values.SelectMany(r => r.Ns.PendingNodes()).Where(p => !p.MissingContent).ToList();
        return (items.Count, items.Sum(p => p.Bytes));
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the loop and any operation that observes the queue token.
        await _cts.CancelAsync().ConfigureAwait(false);
        if (_loop != null)
        {
            // Waits up to 10 s for the loop; errors and timeouts are ignored.
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
            catch (Exception) { }
        }
        // Waits up to another 10 s for parallel transfers; errors and timeouts are ignored.
        try { await Task.WhenAll(_inFlight.Values.ToList()).WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
        catch (Exception) { }
        _cts.Dispose();
    }
}
