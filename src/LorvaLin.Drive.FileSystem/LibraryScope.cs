using System.Collections.Immutable;
using System.Diagnostics;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Eine eingehängte Bibliothek: Verzeichnisspiegel, Abgleichsstand und Schreibweg.
/// </summary>
public sealed partial class LibraryScope
{
    private readonly IRemoteDriveService _remote;
    private readonly DirectoryStore _store;
    private readonly IActivityLog _log;
    private readonly IEventLogWriter _eventLog;
    private readonly UploadQueue _uploads;
    private readonly MountServices _services;
    private Task? _load;
    private string? _deltaLink;
    private volatile bool _complete;

    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private readonly object _loadSync = new();
    private readonly Dictionary<string, Task> _listing = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _detached = new();

    public LibraryScope(RemoteTarget target, string letter, string label, string targetUrl, string localPrefix, MountServices services, bool onDemand = false)
    {
        Target = target;
        Letter = letter;
        Label = label;
        TargetUrl = targetUrl;
        OnDemand = onDemand;
        _remote = services.Remote;
        _store = services.Store;
        _log = services.Log;
        _eventLog = services.EventLog;
        _uploads = services.Uploads;
        _services = services;
        Tree = new DirectoryTree(target.RootItemId);
        ScopeKey = DirectoryStore.ScopeKey(target);
        Namespace = _uploads.Register(new JournalContext(ScopeKey, target.DriveId, target.RootItemId, letter, targetUrl, label), Tree, localPrefix, Notify);
    }

    public RemoteTarget Target { get; }
    public string Letter { get; }
    public string ScopeKey { get; }
    public string Label { get; }
    public string TargetUrl { get; }
    public DirectoryTree Tree { get; }
    public LocalNamespace Namespace { get; }
    // Unveränderliche Liste, bei jedem Wechsel neu gebildet: Notify arbeitet auf
    // einem Schnappschuss, ohne sich gegen Hinzufügen und Entfernen zu sperren.
    private ImmutableList<ScopeLease> _views = ImmutableList<ScopeLease>.Empty;
    public IReadOnlyList<ScopeLease> Views => _views;
    internal void AddView(ScopeLease lease) => ImmutableInterlocked.Update(ref _views, l => l.Add(lease));
    internal void RemoveView(ScopeLease lease) => ImmutableInterlocked.Update(ref _views, l => l.Remove(lease));

    public void NotifyOthers(string originLetter, IReadOnlyCollection<TreeChange> changes)
    {
        foreach (var b in _views)
            if (!string.Equals(b.Letter, originLetter, StringComparison.OrdinalIgnoreCase))
                b.Notifier?.Invoke(changes);
    }

    /// <summary>
    /// Meldet Baumänderungen an jede Ansicht.
    /// </summary>
    public void Notify(IEnumerable<TreeChange> changes)
    {
        var views = _views;
        if (views.Count == 0)
            return;
        var list = changes as IReadOnlyCollection<TreeChange> ?? [.. changes];
        foreach (var b in views)
            b.Notifier?.Invoke(list);
    }

    /// <summary>Noch nicht hochgeladene Dateien.</summary>
    public int PendingUploads => _uploads.PendingCount(ScopeKey);

    /// <summary>Die Bibliothek ist ausgehängt: noch laufende Vorgänge werden abgebrochen.</summary>
    public void Detach()
    {
        _detached.Cancel();
        _uploads.Unregister(ScopeKey);
    }

    /// <summary>Der Stamm wurde geladen; die Teilbäume werden bei Bedarf nachgeladen.</summary>
    public bool IsLoaded => _load is { IsCompletedSuccessfully: true };
    /// <summary>Bei Großbibliotheken wird der Abgleich je Teilbaum statt aller Ordner gemacht.</summary>
    public bool OnDemand { get; }
    public bool IsComplete => _complete;
    public bool? VersioningEnabled { get; private set; }
    public DateTime? LastSyncUtc { get; private set; }
    /// <summary>Geöffnete lokale Handles.</summary>
    public int OpenHandles => Namespace.OpenHandleCount;

    /// <summary>Lädt Stamm und Ordnerbaum (von allen Aufrufern gemeinsam genutzt; ein gescheiterter Ladevorgang wird neu gestartet).</summary>
    public Task EnsureLoadedAsync(Guid? corr, CancellationToken ct)
    {
        using (Steps.Lock(_loadSync, LockHolder.ScopeLoad))
        {
            if (_load == null || _load.IsFaulted || _load.IsCanceled)
                _load = LoadAsync(corr ?? Guid.NewGuid(), ct);
            return _load;
        }
    }

    private async Task LoadAsync(Guid corr, CancellationToken ct)
    {
        var (items, saved) = await _store.LoadAsync(Target, ct).ConfigureAwait(false);
        if (saved != null)
        {
            Tree.Apply(items, collectChanges: false);
            _deltaLink = saved;
            _complete = true;
        }

        if (saved == null && OnDemand)
        {
            // Sehr große Bibliothek: vollständige Auflistung vor dem Einbinden dauert zu lange. Zuerst
            // nur die oberste Ebene, die Ordner werden lazy nachgeladen, der vollständige Abgleich folgt im Hintergrund.
            var sw = Stopwatch.StartNew();
            var root = await _remote.GetItemAsync(Target.DriveId, Target.RootItemId, ct).ConfigureAwait(false);
            Tree.Apply([root], collectChanges: false);
            // Die oberste Ebene wird vor dem Einbinden geladen (anderenfalls meldet der Explorer „Leerer Ordner"),
            // aber seitenweise: die Seiten erreichen den Baum einzeln.
            await EnsureListedAsync(Target.RootItemId, corr, ct).ConfigureAwait(false);
            _log.Write(new LogEntry
            {
                Category = LogCategory.Library, Severity = LogSeverity.Info, Operation = "Stamm geladen", Result = "OK",
                DriveLetter = Letter, DriveId = Target.DriveId, TargetUrl = TargetUrl,
                DurationMs = sw.ElapsedMilliseconds, CorrelationId = corr,
                Message = $"„{Label}“: {Tree.ChildrenOf(Target.RootItemId).Count:N0} Elemente auf der obersten Ebene. Ordner werden beim ersten Öffnen geladen, der vollständige Abgleich läuft im Hintergrund.",
            });
            // Vollständiger Abgleich als Hintergrundaufgabe; sie endet auch, wenn die Bibliothek ausgehängt wird.
            var background = CancellationTokenSource.CreateLinkedTokenSource(ct, _detached.Token);
            _ = Task.Run(() => BackgroundLoadAsync(corr, background.Token))
                .ContinueWith(_ => background.Dispose(), TaskScheduler.Default);
        }
        else
        {
            await SyncAsync(corr, notify: false, ct).ConfigureAwait(false);
        }

        await CheckVersioningAsync(corr, ct).ConfigureAwait(false);
    }

    /// <summary>Vollständiger Abgleich einer sehr großen Bibliothek im Hintergrund.</summary>
    private async Task BackgroundLoadAsync(Guid corr, CancellationToken ct)
    {
        // Nachrangig gegenüber anderen Zugriffen. Vor dem Abgleich werden die Ordner
        // der obersten Ebene vorgeladen.
        using var priority = RemotePriority.Background();
        try
        {
            var sw = Stopwatch.StartNew();
            var folders = Tree.ChildrenOf(Target.RootItemId).Where(n => n.IsFolder).Take(200).ToList();
            await Parallel.ForEachAsync(folders, new ParallelOptions { MaxDegreeOfParallelism = _services.Profile.BackgroundFolderParallelism, CancellationToken = ct },
                async (f, token) => { await EnsureListedAsync(f.ItemId, corr, token).ConfigureAwait(false); }).ConfigureAwait(false);
            _log.Write(new LogEntry
            {
                Category = LogCategory.Library, Severity = LogSeverity.Debug, Operation = "Oberste Ebene vorgeladen", Result = "OK",
                DriveLetter = Letter, DriveId = Target.DriveId,
                DurationMs = sw.ElapsedMilliseconds, CorrelationId = corr,
                Message = $"„{Label}“: {folders.Count} Ordner der obersten Ebene geladen.",
            });
            await SyncAsync(corr, notify: false, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _log.Write(new LogEntry
            {
                Category = LogCategory.Library, Severity = LogSeverity.Warning, Operation = "Vollständiger Abgleich", Result = "Nicht möglich",
                DriveLetter = Letter, DriveId = Target.DriveId, CorrelationId = corr, ErrorText = ex.Message,
                Message = $"„{Label}“: Der vollständige Abgleich im Hintergrund ist fehlgeschlagen; er wird beim nächsten Abgleich wiederholt. Ordner werden bis dahin beim Öffnen einzeln geladen.",
            });
        }
    }

    /// <summary>Wartet, bis die Ordner entlang des Pfads geladen sind.</summary>
    public async Task EnsurePathAsync(string path, CancellationToken ct, bool includeTarget = false)
    {
        for (var guard = 0; guard < 256 && !_complete; guard++)
        {
            var missing = MissingFolder(path, includeTarget);
            if (missing == null)
                break;
            await EnsureListedAsync(missing, null, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Erklärt Abgleich, Ketteninhalt und Ladevorgang.</summary>
    internal (bool Needed, string Detail) NeedsListingExplained(string path, bool includeTarget = false)
    {
        bool complete = _complete;
        string? missing;
        List<(string ItemId, bool Listed)> chain;
        int reads;
        if (complete)
        {
            chain = Namespace.RemoteFolderChain(path, includeTarget);
            reads = 1;
            missing = null;
        }
        else
        {
            (missing, chain, reads) = FindMissingFolder(path, includeTarget);
        }

        string loaded;
        using (Steps.Lock(_listing, LockHolder.DirListing))
        {
            loaded = string.Join(" ", _listing.Select(l => $"{l.Key}={l.Value.Status}"));
        }
        var chainDesc = string.Join(" ", chain.Select(c => c.ItemId + ":" + (c.Listed ? "gefunden" : "fehlt")));
        return (missing != null,
            $"vollständig={complete}, Kette=[{chainDesc}], Lesungen={reads}, fehlend={missing ?? "-"}, geladen=[{loaded}]");
    }

    /// <summary>Ist ein Ordner entlang des Pfads noch nicht geladen?</summary>
    public bool NeedsListing(string path, bool includeTarget = false) =>
        !_complete && MissingFolder(path, includeTarget) != null;

    private string? MissingFolder(string path, bool includeTarget) =>
        FindMissingFolder(path, includeTarget).Missing;

    /// <summary>
    /// Sucht den ersten noch nicht geladenen Ordner der Kette. Ändert sich die Kette
    /// zwischen den Lesungen, wird sie neu gelesen, höchstens 16 Mal.
    /// </summary>
    private (string? Missing, List<(string ItemId, bool Listed)> Chain, int Reads) FindMissingFolder(string path, bool includeTarget)
    {
        var chain = Namespace.RemoteFolderChain(path, includeTarget);
        TestAfterChainRead?.Invoke();
        var reads = 1;
        while (true)
        {
            string? firstLoaded = null;
            foreach (var (itemId, listed) in chain)
            {
                if (listed)
                    continue;

                if (!IsListed(itemId))
                    return (itemId, chain, reads);
                firstLoaded ??= itemId;
            }

            if (firstLoaded == null)
                return (null, chain, reads);

            var again = Namespace.RemoteFolderChain(path, includeTarget);
            if (again.SequenceEqual(chain))
                return (null, chain, reads + 1);
            if (reads >= 16)
                return (firstLoaded, again, reads + 1);
            chain = again;
            reads++;
        }
    }
    /// <summary>Testhaken nach dem Lesen der Ordnerkette.</summary>
    internal Action? TestAfterChainRead { get; set; }

    internal bool IsListedForTest(string folderId) => IsListed(folderId);

    private bool IsListed(string folderId)
    {
        using (Steps.Lock(_listing, LockHolder.DirListing))
            return _listing.TryGetValue(folderId, out var load) && load.IsCompletedSuccessfully;
    }

    /// <summary>
    /// Lädt die Ordner entlang des Pfads und gibt die Auflistung des Zielordners zurück,
    /// ohne auf sie zu warten.
    /// </summary>
    public async Task<Task?> BeginListAsync(string path, CancellationToken ct)
    {
        var depth = path.Split('\\', StringSplitOptions.RemoveEmptyEntries).Length;
        for (var guard = 0; guard < 256 && !_complete; guard++)
        {
            var missing = MissingFolder(path, includeTarget: true);
            if (missing == null)
                return null;
            var chain = Namespace.RemoteFolderChain(path, includeTarget: true);
            if (chain.Count == depth + 1 && !chain[^1].Listed && chain[^1].ItemId == missing)
                return EnsureListedAsync(missing, null, ct);
            await EnsureListedAsync(missing, null, ct).ConfigureAwait(false);
        }

        return null;
    }

    private Task EnsureListedAsync(string folderId, Guid? corr, CancellationToken ct)
    {
        using (Steps.Lock(_listing, LockHolder.DirListing))
        {
            // Eine abgebrochene Auflistung wird erneut versucht; gelungene bleiben gespeichert.
            if (!_listing.TryGetValue(folderId, out var load) || load.IsFaulted || load.IsCanceled)
            {
                load = ListAsync(folderId, corr, ct);
                _listing[folderId] = load;
            }
            return load;
        }
    }

    private async Task ListAsync(string folderId, Guid? corr, CancellationToken ct)
    {
        // Erst nach dem Yield läuft der Körper: der Aufrufer verlässt die Sperre, ehe die Auflistung beginnt.
        await Task.Yield();
        var sw = Stopwatch.StartNew();
        var items = await _remote.ListChildrenAsync(Target.DriveId, folderId, page => Tree.Apply(page, false), ct).ConfigureAwait(false);
        _log.Write(new LogEntry
        {
            Category = LogCategory.Library, Operation = "Ordner geladen", Result = "OK",
            Severity = sw.ElapsedMilliseconds > TimeSpan.FromSeconds(3).TotalMilliseconds ? LogSeverity.Info : LogSeverity.Debug,
            DriveLetter = Letter, DriveId = Target.DriveId, ItemId = folderId,
            DurationMs = sw.ElapsedMilliseconds, CorrelationId = corr,
            Message = $"„{Label}“: {items.Count:N0} Elemente geladen (seitenweise, ohne vollständigen Abgleich).",
        });
    }

    private async Task CheckVersioningAsync(Guid corr, CancellationToken ct)
    {
        try
        {
            var info = await _remote.GetVersioningAsync(Target, ct).ConfigureAwait(false);
            VersioningEnabled = info.Enabled;
            if (info.Enabled)
            {
                _log.Write(new LogEntry
                {
                    Category = LogCategory.Versioning, Severity = LogSeverity.Info, Operation = "Versionierung prüfen", Result = "Aktiv",
                    DriveLetter = Letter, DriveId = Target.DriveId, TargetUrl = TargetUrl, CorrelationId = corr,
                    Message = $"„{Label}“: Versionierung aktiv, "
                        + (info.MajorVersionLimit > 0 ? $"höchstens {info.MajorVersionLimit} Hauptversionen." : "keine feste Obergrenze gemeldet (z. B. automatische Versionsverwaltung)."),
                });
            }
            else
            {
                var message = $"In der Bibliothek „{Label}“ ({Letter}:) ist die Versionierung ausgeschaltet. Überschriebene Fassungen lassen sich dort nicht wiederherstellen."
                    + (_services.VersioningMode == VersioningMode.ReadOnly
                        ? " Schreiben ist dort per Einstellung „Bibliotheken ohne Versionierung: nur lesen“ gesperrt."
                        : "");
                _log.Write(new LogEntry
                {
                    Category = LogCategory.Versioning, Severity = LogSeverity.Warning,
                    Operation = "Versionierung prüfen", Result = "Ausgeschaltet",
                    DriveLetter = Letter, DriveId = Target.DriveId, TargetUrl = TargetUrl, CorrelationId = corr,
                    Message = message,
                });
                // Einmalig je Ladevorgang der Bibliothek.
                _eventLog.Write(EventIds.VersioningDisabled, LogSeverity.Warning, message);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Write(new LogEntry
            {
                Category = LogCategory.Versioning, Severity = LogSeverity.Warning,
                Operation = "Versionierung prüfen", Result = "Nicht möglich",
                DriveLetter = Letter, DriveId = Target.DriveId, TargetUrl = TargetUrl, CorrelationId = corr,
                ErrorText = ex.Message,
                Message = $"„{Label}“: Die Versionierungseinstellung der Bibliothek konnte nicht gelesen werden.",
            });
        }
    }
}
