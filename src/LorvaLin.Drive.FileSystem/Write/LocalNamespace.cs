/*
 * Keeps a local view of a remote directory tree, with an in-memory overlay of pending local
 * changes that is journaled and uploaded later. Path lookups prefer overlay entries and fall back
 * to the remote tree, hiding remote items that have an overlay entry. Create, rename, delete and
 * writes change the overlay under one lock, persist the touched node and raise Changed after the
 * lock is released. The upload side reads pending items with their planning data, then reports
 * back through Synced, FirstUploadDone, DeleteDone or Revert; these map remote identities onto
 * overlay keys and drop entries that no longer differ. Short delete-and-recreate or rename
 * sequences are detected so that a new file inherits the remote identity of the file it replaces.
 */
using LorvaLin.Drive.AppOptimizations;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;

namespace LorvaLin.Drive.FileSystem.Write;

/// <summary>
/// Der lokale Namensraum: Remote-Verzeichnisbaum (<c>DirectoryTree</c>) plus Überlagerung aus dem Journal.
/// Lokale Änderungen sind sofort sichtbar und werden später hochgeladen; noch nicht hochgeladene
/// Objekte werden unter ihrer lokalen Kennung geführt und über die Remote-Kennung zugeordnet,
/// sobald diese vergeben ist.
/// </summary>
public sealed class LocalNamespace
{
    /// <summary>
    /// Single lock object for all the state below. Public members that touch the maps take it
    /// through Gate; private helpers and members named Unlocked assume the caller already holds it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Journal entries whose content lives on another host or in an unreachable cache. They are
    /// kept out of _nodes, and ThrowIfElsewhere keeps their paths read-only.
    /// </summary>
    private readonly List<OverlayNode> _elsewhere = [];
    /// <summary>
    /// Replaced by AttachRemote; lookups read it under the lock.
    /// </summary>
    private DirectoryTree _remote;
    /// <summary>
    /// Overlay nodes by key. The key is either a local key starting with "L:" for items created
    /// here, or the remote item id for overlaid remote items and tombstones.
    /// </summary>
    private readonly Dictionary<string, OverlayNode> _nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Remote item id to overlay key. It hides an overlaid remote item from the plain remote
    /// listing and maps a remote parent id back to its overlay key.
    /// </summary>
    private readonly Dictionary<string, string> _byRemote = new(StringComparer.Ordinal);
    /// <summary>
    /// Parent key to the visible children by name, case-insensitive per folder. Tombstones stay in
    /// _nodes but are removed from here.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, OverlayNode>> _children = new(StringComparer.Ordinal);
    /// <summary>
    /// Count of open handles of any kind per key.
    /// </summary>
    private readonly Dictionary<string, int> _open = new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the latest handle close or writer end per key; it feeds the quiet-since time of
    /// pending items.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastClose = new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the last create, rename or delete inside each folder key. Activity in a folder also
    /// moves the quiet-since time of its pending children.
    /// </summary>
    private readonly Dictionary<string, DateTime> _folderActivity = new(StringComparer.Ordinal);
    /// <summary>
    /// Count of write handles per key; a node with any writer is reported to the planner as having
    /// open handles.
    /// </summary>
    private readonly Dictionary<string, int> _writers = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of tombstones whose remote delete has started. These are neither rolled back nor
    /// dropped as stale tombstones.
    /// </summary>
    private readonly HashSet<string> _sending = new(StringComparer.Ordinal);
    private readonly JournalStore _journal;
    private readonly IActivityLog _log;
    private readonly StagingStore _staging;
    /// <summary>
    /// Hashed scope, used as this namespace's subfolder in the staging store.
    /// </summary>
    private readonly string _scopeFolder;
    /// <summary>
    /// Time of the latest local delete. It is also set at load when deletes are pending, and it
    /// only lengthens the hold when ProtectedRoot is set.
    /// </summary>
    private DateTime _lastDeleteUtc;
    /// <summary>
    /// Zeitpunkt des Journal-Ladens: danach geladene Löschungen werden erst nach Ablauf von
    /// <see cref="PatternWindow"/> gesendet.
    /// </summary>
    private DateTime _loadHoldUtc;

    /// <summary>
    /// Takes _sync for the labelled holder, with a delay that tests can configure; callers use it
    /// in using blocks so the hold ends with the block.
    /// </summary>
    private Core.Telemetry.Steps.LockScope Gate(LockHolder holder) => Core.Telemetry.Steps.Lock(_sync, holder, TestDelays.NamespaceLockMs);

    /// <summary>
    /// Uses the journal's own staging store when it has one, otherwise a legacy store rooted at
    /// stagingRoot.
    /// </summary>
    public LocalNamespace(DirectoryTree remote, JournalStore journal, JournalContext context, string stagingRoot,
        IActivityLog log) : this(remote, journal, context, journal.Staging ?? StagingStore.Legacy(stagingRoot), log)
    {
    }

    /// <summary>Zeitfenster, in dem Löschen/Wegbenennen und Neuanlage als Speichermuster zusammengehören.</summary>
    public TimeSpan PatternWindow { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Ruhezeit nach der letzten Änderung.</summary>
    public TimeSpan QuietPeriod { get; set; } = TimeSpan.FromSeconds(3);

    public LocalNamespace(DirectoryTree remote, JournalStore journal, JournalContext context, StagingStore staging,
        IActivityLog log)
    {
        _remote = remote;
        _journal = journal;
        Context = context;
        _log = log;
        _staging = staging;
        // Each scope gets its own staging subfolder derived from the scope text with Hash.
        _scopeFolder = Hash(context.Scope);
        // Rebuilds the overlay from the journal. Each stored node is either set aside as
        // elsewhere, or indexed, after being flagged for missing content or promoted from
        // local-only where that applies.
        foreach (var node in journal.Load(context.Scope))
        {
            // Einträge, deren Inhalt auf einem anderen Host oder in einem nicht erreichbaren Cache liegt,
            // bleiben außerhalb des Namensraums; die Datei ist hier schreibgeschützt.
            if (node.ElsewhereHost != null)
            {
                _elsewhere.Add(node);
                _log.Write(new LogEntry { Category = LogCategory.Storage, Severity = LogSeverity.Warning,
                    Operation = "Journal laden", Result = node.ContentUnreachable ? "Inhalt nicht erreichbar" : "Inhalt auf anderem Host",
                    DriveLetter = context.DriveLetter, DriveId = context.DriveId, ItemId = node.RemoteId,
                    LocalPath = node.LocalPath, CorrelationId = node.CorrelationId,
                    Message = node.ContentUnreachable
                        ? "Die noch nicht hochgeladene Fassung liegt im Cache-Stammverzeichnis, das gerade nicht erreichbar ist (Laufwerk fehlt oder nicht beschreibbar). Der Eintrag bleibt erhalten; sobald der Pfad wieder erreichbar ist, wird sie hochgeladen. Bis dahin ist die Datei schreibgeschützt."
                        : $"Die noch nicht hochgeladene Fassung liegt auf {node.ElsewhereHost}; sie wird dort hochgeladen, sobald sich der Benutzer wieder an diesem Host anmeldet. Hier ist die Datei schreibgeschützt." });
                // Skips indexing, so the node never enters _nodes or the child maps.
                continue;
            }

            // Ein Eintrag, dessen Inhalt fehlt: auffällig melden, nicht still starten.
            if (node.StagingFile is not null && !File.Exists(node.StagingFile))
            {
                _log.Write(new LogEntry { Category = LogCategory.Journal, Severity = LogSeverity.Error,
                    Operation = "Journal laden", Result = "Inhalt fehlt", DriveLetter = context.DriveLetter,
                    DriveId = context.DriveId, LocalPath = node.LocalPath, CorrelationId = node.CorrelationId,
                    Message = $"Die lokale Fassung {node.StagingFile} fehlt; die Änderung wird nicht hochgeladen " +
                              "und bleibt im Journal, bis ein Administrator sie abschließt." });
                // The node is still indexed; the flag shows up through MissingContent and
                // PendingNodes.
                node.MissingContent = true;
            }

            // Nur lokal geführte Dateien, deren Name keine Temp-/Sperrdatei ist, werden jetzt als
            // eigenständige Dateien hochgeladen.
            bool promote = node.RemoteId == null && node.LocalOnly && !node.IsFolder && !node.Deleted
                           && !LocalOnlyFiles.IsLocalOnly(node.Name);
            // Example: a journal file named "Report.docx" with no remote id and LocalOnly set
            // loses the flag, so NeedsSync turns true and it becomes a normal first upload. A temp
            // or lock file name stays local-only.
            if (promote)
            {
                node.LocalOnly = false;
                // Resets its change time so its quiet period and pattern window count from now.
                node.LastChangeUtc = DateTime.UtcNow;
                _log.Write(new LogEntry { Category = LogCategory.PatternDetection, Severity = LogSeverity.Warning,
                    Operation = "Journal laden", Result = "Umbenannte Fassung wird hochgeladen",
                    DriveLetter = context.DriveLetter, DriveId = context.DriveId, LocalPath = node.LocalPath,
                    CorrelationId = node.CorrelationId,
                    Message = "Diese Datei war nach einer Umbenennungsfolge nur lokal vorhanden (Fehler bis 0.5.2, " +
                              "OFFENE-PUNKTE 46). Sie wird jetzt als eigenständige Datei hochgeladen." });
            }
            // Index runs before Persist because Persist ignores nodes that are not in _nodes.
            Index(node);
            if (promote)
            {
                // Only promoted nodes are rewritten; the others stay stored as loaded.
                Persist(node);
            }
        }

        // Nach dem Laden ausstehende Löschungen werden erst nach der Musterfrist gesendet.
        if (_nodes.Values.Any(n => n.Deleted))
        {
            // Starts the load hold: pending deletes from the journal are held until PatternWindow
            // after this moment, as computed by DeleteHoldUntilUnlocked.
            _lastDeleteUtc = _loadHoldUtc = DateTime.UtcNow;
        }
    }

    /// <summary>Der Bereichskontext, in dem der Namensraum journalisiert und protokolliert.</summary>
    public JournalContext Context { get; private set; }

    /// <summary>Hängt den Namensraum an ein neu geladenes Stammverzeichnis und einen neuen
    /// Bereichskontext.</summary>
    public void AttachRemote(DirectoryTree tree, JournalContext context)
    {
        // Swaps tree and context together under the lock, so a lookup sees either both old or both
        // new values.
        using (Gate(LockHolder.Mount))
        {
            _remote = tree;
            Context = context;
        }
    }

    /// <summary>
    /// File databases such as .mdb and .accdb: for these PendingItems treats any open handle as
    /// blocking, not only a writer.
    /// </summary>
    private static bool IsFileDatabase(string name)
        => name.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase)
           || name.EndsWith(".accdb", StringComparison.OrdinalIgnoreCase);

    /// <summary>Hat der Eintrag noch ein schreibendes Handle? Der Aufrufer hält die Sperre.</summary>
    internal bool IsOpenUnlocked(string key) => _writers.GetValueOrDefault(key) > 0;

    /// <summary>
    /// Counts write handles; each call is meant to be paired with WriterEnded for the same key.
    /// </summary>
    public void WriterStarted(string key)
    {
        using (Gate(LockHolder.NsHandle))
        {
            _writers[key] = _writers.GetValueOrDefault(key) + 1;
        }
    }

    public void WriterEnded(string key)
    {
        using (Gate(LockHolder.NsHandle))
        {
            // A missing key reads as 0, so an unmatched end yields -1 and just removes the entry.
            int remaining = _writers.GetValueOrDefault(key) - 1;
            if (remaining <= 0)
            {
                _writers.Remove(key);
            }
            else
            {
                _writers[key] = remaining;
            }

            // Recorded even when other writers remain, which moves the key's quiet-since time
            // forward.
            _lastClose[key] = DateTime.UtcNow;
        }

        // Der Abgleich soll das Ende des Schreibens sofort erfahren.
        Changed?.Invoke();
    }

    /// <summary>Der Remote-Verzeichnisbaum.</summary>
    public DirectoryTree Remote => _remote;

    /// <summary>Präfix für Protokollpfade (z. B. der Laufwerksbuchstabe).</summary>
    public string LocalPrefix { get; set; } = "";

    /// <summary>Meldet, dass der Namensraum sich geändert hat.</summary>
    public event Action? Changed;

    /// <summary>Überlagerungs-Pfad → Protokollpfad.</summary>
    public string LocalPath(string path)
        => LocalPrefix + (path == "\\" ? "\\" : path);

    // ─────────────────────────────────── Lesen ───────────────────────────────────

    /// <summary>Die Stammansicht; null, solange der Remote-Stamm nicht geladen ist.</summary>
    private ViewNode? RootView()
    {
        // Null until the remote root item is in the tree; Resolve then finds no path at all.
        NodeInfo level = _remote.GetById(_remote.RootItemId);
        return level is null ? null : FromRemote(level);
    }

    /// <summary>
    /// A plain remote item: key and content id are both its item id, with no staging file and
    /// nothing pending.
    /// </summary>
    private static ViewNode FromRemote(NodeInfo r) =>
        new(r.ItemId, r.ItemId, r.Name, r.IsFolder, r.Size, r.CreatedUtc, r.ModifiedUtc, r.ETag,
            null, r.ItemId, r.ETag, false, false);

    /// <summary>
    /// Content falls back to the remote id and base ETag when the node has no separate content
    /// reference. The view's local-only flag is set only for nodes without a remote id.
    /// </summary>
    private ViewNode FromOverlay(OverlayNode o) =>
        new(o.Key, o.RemoteId, o.Name, o.IsFolder, o.Size, o.CreatedUtc, o.ModifiedUtc, o.BaseETag,
            o.StagingFile,
            o.ContentItemId ?? o.RemoteId, o.ContentETag ?? o.BaseETag,
            o.LocalOnly && o.RemoteId == null, NeedsSync(o));

    /// <summary>Remote-Kennung zu einem Überlagerungsschlüssel; unbekannte Schlüssel sind selbst Remote-Kennungen.</summary>
    private string? RemoteIdOfKey(string key) =>
        _nodes.TryGetValue(key, out var onward) ? onward.RemoteId : key;

    /// <summary>
    /// Lookup order: overlay child under the folder key, then overlay child under the folder's
    /// remote id, then the remote tree. A remote child that has an overlay entry is hidden here,
    /// because its overlay entry, possibly renamed, moved or deleted, decides where it shows up.
    /// </summary>
    private ViewNode? Child(ViewNode folder, string name)
    {
        // Die Überlagerung geht vor; Remote-Einträge mit Überlagerung werden nicht doppelt geliefert.
        if (_children.TryGetValue(folder.Key, out var children) && children.TryGetValue(name, out var local))
        {
            return FromOverlay(local);
        }

        // A folder without a remote id has no remote children and no children under a remote id.
        if (folder.RemoteId is null)
        {
            return null;
        }

        // Kinder können auch unter der Remote-Kennung des Ordners geführt werden.
        if (folder.RemoteId != folder.Key && _children.TryGetValue(folder.RemoteId, out var old)
            && old.TryGetValue(name, out var legacy))
        {
            // Children end up under the remote id when SyncedUnlocked moves them there after their
            // folder's first upload, while the folder itself keeps its local key.
            return FromOverlay(legacy);
        }

        var info = _remote.FindChild(folder.RemoteId, name);
        return info is null || _byRemote.ContainsKey(info.ItemId) ? null : FromRemote(info);
    }

    private List<ViewNode> ChildrenOf(ViewNode folder)
    {
        // Case-insensitive merge by name, so an overlay entry replaces a remote item of the same
        // name in any casing.
        var byName = new Dictionary<string, ViewNode>(StringComparer.OrdinalIgnoreCase);
        if (folder.RemoteId is not null)
        {
            foreach (var item in _remote.ChildrenOf(folder.RemoteId))
            {
                // Overlaid remote items are skipped; their overlay entry appears instead under its
                // current parent.
                if (!_byRemote.ContainsKey(item.ItemId)) byName[item.Name] = FromRemote(item);
            }
        }

        // Zuerst die unter der Remote-Kennung geführten Einträge, danach die unter dem lokalen
        // Schlüssel — der spätere gewinnt bei gleichem Namen.
        if (folder.RemoteId is not null && folder.RemoteId != folder.Key && _children.TryGetValue(folder.RemoteId, out var old))
        {
            foreach (var node in old.Values) byName[node.Name] = FromOverlay(node);
        }
        if (_children.TryGetValue(folder.Key, out var children))
        {
            foreach (var node in children.Values) byName[node.Name] = FromOverlay(node);
        }

        return [.. byName.Values];
    }

    /// <summary>
    /// Returns the parent view and the entry. Example: "\a\b.txt" walks from the root to folder "a"
    /// and returns (a, b.txt or null); "\" returns (null, root); a missing or non-folder
    /// intermediate part returns (null, null), which callers treat as path not found.
    /// </summary>
    private (ViewNode? Folder, ViewNode? Entry) Resolve(string path)
    {
        var root = RootView();
        if (root is null) return (null, null);
        string[] parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return (null, root);

        var folder = root;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            var next = Child(folder, parts[i]);
            if (next is not { IsFolder: true }) return (null, null);
            folder = next;
        }

        return (folder, Child(folder, parts[^1]));
    }

    public ViewNode? Find(string path)
    {
        using var _ = Gate(LockHolder.NsLookup); return Resolve(path).Entry;
    }

    /// <summary>
    /// Die Remote-Kennungen der Ordner auf dem Weg zu <paramref name="path"/>, jeweils mit der Angabe,
    /// ob der nächste Pfadteil gefunden wurde.
    /// </summary>
    public List<(string ItemId, bool Listed)> RemoteFolderChain(string path, bool includeTarget = true)
    {
        // Example for "\a\b" where "a" is a remote folder and "b" is missing: (root, true), (a,
        // false). If "b" is a folder and includeTarget is set: (root, true), (a, true), (b,
        // false). Folders without a remote id are left out, but the walk continues through them.
        using var _ = Gate(LockHolder.NsLookup);
        var chain = new List<(string ItemId, bool Listed)>();
        var folder = RootView();
        if (folder is null) return chain;
        foreach (var part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            var next = Child(folder, part);
            if (folder.RemoteId is not null) chain.Add((folder.RemoteId, next is not null));
            if (next is not { IsFolder: true }) return chain;
            folder = next;
        }

        if (includeTarget && folder.RemoteId is not null)
        {
            // The target itself is added with Listed false, as no further part was looked up in
            // it.
            chain.Add((folder.RemoteId, false));
        }

        return chain;
    }

    /// <summary>Ordnerinhalt; null, wenn der Pfad kein Ordner ist.</summary>
    public List<ViewNode>? List(string path)
    {
        using var _ = Gate(LockHolder.NsEnumerate);
        var entry = Resolve(path).Entry;
        return entry is { IsFolder: true } folder ? ChildrenOf(folder) : null;
    }

    /// <summary>Merkt eine Objektöffnung.</summary>
    public void HandleOpened(string key)
    {
        using (Gate(LockHolder.NsHandle))
        {
            // Counts every open handle; HandleClosed decrements the count again.
            _open[key] = _open.GetValueOrDefault(key) + 1;
        }
    }

    public void HandleClosed(string key)
    {
        using (Gate(LockHolder.NsHandle))
        {
            int remaining = _open.GetValueOrDefault(key) - 1;
            if (remaining <= 0)
            {
                _open.Remove(key);
            }
            else
            {
                _open[key] = remaining;
            }

            _lastClose[key] = DateTime.UtcNow;
            // Metadata changed by Written or SetTimes is journaled when the last handle closes
            // rather than on every write.
            if (remaining <= 0 && _nodes.TryGetValue(key, out var node) && node.UnsavedMetadata)
            {
                node.UnsavedMetadata = false;
                Persist(node);
            }
        }

        // Der Abgleich soll das Schließen sofort erfahren.
        Changed?.Invoke();
    }

    /// <summary>Zahl offener Objektöffnungen.</summary>
    public int OpenHandleCount
    {
        // Sum over all keys, so two handles on one file count as two.
        get { using var _ = Gate(LockHolder.NsLookup); return _open.Values.Sum(); }
    }

    // ─────────────────────────────────── Änderungen ───────────────────────────────────

    /// <summary>
    /// Legt einen Knoten lokal an: er liegt sofort im Namensraum, geht ins Journal und wird
    /// später hochgeladen.
    /// </summary>
    public ViewNode Create(string path, bool isFolder, Guid corr, string? process)
    {
        ViewNode result;
        using (Gate(LockHolder.NsCreate))
        {
            // Fails when the parent path is missing or the name already exists in the merged view.
            var (folder, existing) = Resolve(path);
            if (folder is null) throw new NamespaceException(NamespaceException.PathNotFound, "Ordner nicht gefunden");
            if (existing is not null) throw new NamespaceException(NamespaceException.FileExists, "Name bereits vorhanden");
            // Paths whose content is held by another host are read-only here.
            ThrowIfElsewhere(path);
            string name = path[(path.LastIndexOf('\\') + 1)..];
            // Temp and lock file names skip the server name and length checks because they stay
            // local; folders are always checked.
            if (isFolder || !LocalOnlyFiles.IsLocalOnly(name))
            {
                // A new folder is empty, so it passes 0 as the longest path below it.
                CheckSharePointPath(path, name, isFolder, isFolder ? 0 : null, isFolder ? "Ordner anlegen" : "Datei anlegen", process);
            }
            var now = DateTime.UtcNow;
            // A new node gets the local key "L:" plus a 32-digit hex GUID. It keeps this key after
            // upload; SyncedUnlocked only sets RemoteId.
            var node = new OverlayNode
            {
                Key = "L:" + Guid.NewGuid().ToString("N"),
                ParentKey = folder.Key,
                Name = name,
                IsFolder = isFolder,
                LocalOnly = !isFolder && LocalOnlyFiles.IsLocalOnly(name),
                CreatedUtc = now, ModifiedUtc = now, LastChangeUtc = now, CorrelationId = corr,
                LocalPath = LocalPath(path)
            };
            if (!isFolder)
            {
                // Files get an empty staging file at once, so a new file starts at content version
                // 1 before any write.
                node.StagingFile = NewStagingPath(node.Key);
                using (File.Create(node.StagingFile)) { }
                node.ContentVersion = 1;
                if (!node.LocalOnly)
                {
                    // Only files that will be uploaded look for a recently vacated identity to
                    // inherit.
                    var vacated = FindVacated(folder.Key, name, node);
                    // Eine kurz zuvor gelöschte oder weggebenannte Datei gleichen Namens vererbt ihre Kennung.
                    if (vacated is not null)
                    {
                        AdoptIdentity(node, vacated, "Löschen und Neuanlage unter gleichem Namen", process);
                    }
                }
            }
            // Add comes before Persist, because Persist skips nodes not in _nodes.
            Add(node);
            Persist(node);
            // Touching the folder moves the quiet-since time of pending items in it.
            Touch(folder.Key);
            result = FromOverlay(node);
            LogOp(node, isFolder ? "Ordner anlegen" : "Datei anlegen", process);
        }

        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke();
        return result;
    }

    /// <summary>
    /// Umbenennen oder Verschieben: lokal sofort, die SharePoint-Seite folgt später.
    /// </summary>
    public void Rename(string src, string dst, Guid corr, string? process)
    {
        using (Gate(LockHolder.NsRename))
        {
            var (srcFolder, srcNode) = Resolve(src);
            if (srcNode is null || srcFolder is null) throw new NamespaceException(NamespaceException.FileNotFound, "Quelle nicht gefunden");
            ThrowIfElsewhere(src);
            ThrowIfElsewhere(dst);
            var (dstFolder, dstExisting) = Resolve(dst);
            if (dstFolder is null) throw new NamespaceException(NamespaceException.PathNotFound, "Zielordner nicht gefunden");
            // A folder cannot move into itself or a descendant; IsAncestor walks up from the
            // destination folder looking for the source key.
            if (srcNode.IsFolder && IsAncestor(srcNode.Key, dstFolder.Key))
                throw new NamespaceException(NamespaceException.AccessDenied, "Ordner kann nicht in sich selbst verschoben werden");
            string newName = dst[(dst.LastIndexOf('\\') + 1)..];
            if (srcNode.IsFolder || !LocalOnlyFiles.IsLocalOnly(newName))
            {
                // For folders the longest path below is added, because every descendant's server
                // path grows with the new location. The logged operation depends on whether the
                // parent stays the same.
                CheckSharePointPath(dst, newName, srcNode.IsFolder, srcNode.IsFolder ? LongestBelow(srcNode) : null,
                    srcFolder.Key == dstFolder.Key ? "Umbenennen" : "Verschieben", process);
            }

            // A plain remote source gets an overlay entry here, so the rename is tracked as a
            // difference from its base name and parent.
            var node = EnsureOverlay(srcNode, srcFolder);
            if (node.CorrelationId == Guid.Empty) node.CorrelationId = corr;

            // Zielname schon vergeben: Ersetzen. Ist die Quelle noch nicht hochgeladen und das Ziel
            // schon, übernimmt die Quelle die Identität des Ziels (Speichermuster).
            string? savePattern = null;
            // Replace case. A new file renamed over an uploaded file takes that file's identity,
            // so its upload becomes a new version of the existing item; otherwise the target is
            // deleted normally, leaving a tombstone or nothing.
            if (dstExisting is not null && dstExisting.Key != srcNode.Key)
            {
                if (dstExisting.IsFolder) throw new NamespaceException(NamespaceException.AccessDenied, "Ziel ist ein Ordner");
                var replaced = EnsureOverlay(dstExisting, dstFolder);
                if (replaced.RemoteId is not null && node.RemoteId is null && !node.IsFolder)
                {
                    // Marked deleted and unlinked before AdoptIdentity, so AdoptIdentity drops it
                    // completely instead of keeping it as a local-only copy.
                    replaced.Deleted = true;
                    RemoveChild(replaced);
                    AdoptIdentity(node, replaced, "Umbenennen mit Ersetzen", process);
                    savePattern = node.SavePattern;
                }
                else
                {
                    DeleteNode(replaced);
                }
            }

            // RemoveChild looks the node up by its current parent key and name, so it must run
            // before they change; AddChild afterwards files it under the new ones.
            RemoveChild(node);
            node.ParentKey = dstFolder.Key;
            node.Name = newName;
            // Renaming to a temp name makes a file local-only, and renaming it back to a normal
            // name makes it uploadable again.
            node.LocalOnly = !node.IsFolder && LocalOnlyFiles.IsLocalOnly(newName);
            node.LastChangeUtc = DateTime.UtcNow;
            node.LocalPath = LocalPath(dst);
            // Umbenennungsfolge: das Original wurde kurz zuvor weggenommen, die neue Datei erhält seinen
            // Namen — sie übernimmt die Kennung des Originals (genau ein Upload statt Löschen und Neuanlage).
            if (savePattern is null && dstExisting is null && !node.IsFolder
                && node.RemoteId is null && !node.LocalOnly)
            {
                // Covers a save sequence: write a temp file, delete the original (or rename it to
                // a local-only name), then rename the temp file to the original name. Example:
                // "doc.tmp" without remote id renamed to "doc.docx" within PatternWindow after the
                // original "doc.docx" was deleted inherits the original's item id.
                var vacated = FindVacated(dstFolder.Key, newName, node);
                if (vacated is not null)
                {
                    AdoptIdentity(node, vacated, "Umbenennungsfolge (Original weg, Temp auf Originalnamen)", process);
                }
            }

            AddChild(node);
            Persist(node);
            // Both folders are touched, so pending items in either wait for their quiet period
            // again.
            Touch(srcFolder.Key);
            Touch(dstFolder.Key);
            LogOp(node, srcFolder.Key == dstFolder.Key ? "Umbenennen" : "Verschieben", process,
                $"{LocalPath(src)} › {LocalPath(dst)}");
        }

        Changed?.Invoke();
    }

    /// <summary>Prüft Name und Serverpfadlänge (höchstens 400 Zeichen, einschließlich des längsten
    /// Pfadanteils unterhalb eines Ordners) gegen die SharePoint-Regeln.</summary>
    private void CheckSharePointPath(string path, string name, bool isFolder, int? longestBelow,
        string operation, string? process)
    {
        // Exactly one separator, at position 0, means the item sits directly under the root.
        bool onRoot = path.LastIndexOf('\\') == 0;      // genau ein Trenner: unmittelbar unter dem Stamm
        string? reason = SharePointNames.InvalidNameReasonFor(name, isFolder, onRoot);
        int code = NamespaceException.InvalidName;
        if (reason is null)
        {
            // ServerPathLength may return null, in which case only the name rule applies. Example:
            // with 9 characters below a folder and a server path of 395, the total 404 exceeds a
            // limit of 400, so the move is refused with PathTooLong.
            if (SharePointNames.ServerPathLength(Context.TargetUrl, path) is { } existing
                && existing + (longestBelow ?? 0) > SharePointNames.MaxServerPathLength)
            {
                reason = longestBelow is > 0
                    ? $"Pfad darunter zu lang ({existing + longestBelow} von höchstens 400 Zeichen in SharePoint)"
                    : $"Pfad zu lang ({existing} von höchstens 400 Zeichen in SharePoint)";
                code = NamespaceException.PathTooLong;
            }
        }

        if (reason is null)
        {
            return;
        }

        // Each refusal is logged before the exception reaches the caller.
        _log.Write(new LogEntry
        {
            Category = LogCategory.FileOperation, Severity = LogSeverity.Warning, Operation = operation,
            Result = code == 123 ? "Name nicht zulässig" : "Pfad zu lang", DriveLetter = Context.DriveLetter,
            DriveId = Context.DriveId, LocalPath = LocalPath(path), ProcessName = process,
            ErrorCode = code.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Message = $"Abgelehnt, weil SharePoint diesen Namen bzw. Pfad nicht annimmt: {reason}."
        });
        throw new NamespaceException(code, reason);
    }

    /// <summary>Längster Pfadanteil innerhalb des Ordners (Segmente mit je führendem '\').</summary>
    private int LongestBelow(ViewNode folder)
    {
        // Each segment counts as a separator plus the name. Example: a folder holding folder "a",
        // which holds "bc.txt", gives 2 + 7 = 9.
        int longest = 0;
        foreach (var child in ChildrenOf(folder))
        {
            if (child.LocalOnly) continue;              // bleibt lokal, liegt nicht auf der SharePoint-Seite
            int segment = 1 + child.Name.Length;
            longest = Math.Max(longest, child.IsFolder ? segment + LongestBelow(child) : segment);
        }

        return longest;
    }

    /// <summary>Löscht lokal; Einträge mit Remote-Kennung bleiben als Tombstone für die SharePoint-Seite.</summary>
    public void Delete(string path, Guid corr, string? process)
    {
        using (Gate(LockHolder.NsDelete))
        {
            var (folder, entry) = Resolve(path);
            if (entry is null || folder is null) throw new NamespaceException(NamespaceException.FileNotFound, "nicht gefunden");
            // Emptiness is judged on the merged view, so remote children count as well as overlay
            // children.
            if (entry.IsFolder && ChildrenOf(entry).Count > 0)
                throw new NamespaceException(NamespaceException.DirNotEmpty, "Ordner nicht leer");
            ThrowIfElsewhere(path);
            var node = EnsureOverlay(entry, folder);
            if (node.CorrelationId == Guid.Empty) node.CorrelationId = corr;
            node.LocalPath = LocalPath(path);

            // Hat eine neue Datei den alten Platz dieses Eintrags schon eingenommen, erbt sie seine Kennung.
            var occupant = VacatedOccupant(node);
            // VacatedOccupant is computed first because it returns null for deleted nodes. Case:
            // the original was renamed away to an uploadable name, a new file took its old name,
            // then the renamed original is deleted; the new file takes over the item id.
            DeleteNode(node);
            // Deleted is only set when the node had a remote id; a node without one was dropped
            // and has no identity to pass on.
            if (occupant is not null && node.Deleted)
            {
                AdoptIdentity(occupant, node, "Umbenennungsfolge (Original weg, neue Datei, Sicherung gelöscht)", process);
                // AdoptIdentity does not persist the target, so that happens here.
                Persist(occupant);
            }

            Touch(folder.Key);
            // Refreshes the time used for the delete hold when ProtectedRoot is set.
            _lastDeleteUtc = DateTime.UtcNow;
            LogOp(node, "Löschen", process);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// 0, wenn der Pfad löschbar ist; 2, wenn er fehlt; 145, wenn der Ordner nicht leer ist.
    /// </summary>
    public int CanDelete(string path)
    {
        using var _ = Gate(LockHolder.NsLookup);
        var node = Resolve(path).Entry;
        if (node is null) return NamespaceException.FileNotFound;
        return node.IsFolder && ChildrenOf(node).Count > 0 ? NamespaceException.DirNotEmpty : 0;
    }

    /// <summary>Staging-Dateien gelöschter Einträge werden nicht entfernt, und Löschungen werden
    /// nach jeder lokalen Löschung erst nach <see cref="PatternWindow"/> gesendet.</summary>
    public bool ProtectedRoot { get; set; }

    private DateTime DeleteHoldUntilUnlocked()
    {
        // Example with PatternWindow 30 s: a load at T and a local delete at T+10 under
        // ProtectedRoot give a hold until T+40; without ProtectedRoot it is T+30. With no load
        // hold and ProtectedRoot off the result is DateTime.MinValue, so nothing is held.
        var hold = _loadHoldUtc == default ? DateTime.MinValue : _loadHoldUtc + PatternWindow;
        if (ProtectedRoot)
        {
            if (_lastDeleteUtc != default && _lastDeleteUtc + PatternWindow > hold)
            {
                hold = _lastDeleteUtc + PatternWindow;
            }
        }

        return hold;
    }

    /// <summary>Markiert eine Löschung als „wird gesendet"; false, wenn sie nicht mehr aktuell ist
    /// oder noch zurückgehalten wird.</summary>
    public bool TryBeginRemoteDelete(OverlayNode n)
    {
        using var _ = Gate(LockHolder.QueueUpdate);
        // The node must still be the instance stored for its key; one dropped or replaced since
        // the caller read it is stale.
        if (!n.Deleted || !_nodes.TryGetValue(n.Key, out var current) || current != n) return false;
        if (DateTime.UtcNow < DeleteHoldUntilUnlocked()) return false;
        // Once marked, the tombstone is left alone by RollbackDeletes and by stale-tombstone
        // cleanup until EndRemoteDelete.
        _sending.Add(n.Key);
        return true;
    }

    public void EndRemoteDelete(OverlayNode n)
    {
        using var _ = Gate(LockHolder.QueueUpdate);
        _sending.Remove(n.Key);
    }

    // ─────────────────────────────────── Dateiseite ───────────────────────────────────

    /// <summary>
    /// Öffnet einen bestehenden Eintrag zum Schreiben und legt bei Bedarf den Überlagerungseintrag an.
    /// </summary>
    public OverlayNode BeginWrite(string path, Guid corr)
    {
        using var _ = Gate(LockHolder.NsWrite);
        var (folder, entry) = Resolve(path);
        if (entry is null || folder is null) throw new NamespaceException(NamespaceException.FileNotFound, "nicht gefunden");
        ThrowIfElsewhere(path);
        // Gives a plain remote file an overlay entry so the write can be tracked; the staging file
        // comes later from EnsureStaging.
        var node = EnsureOverlay(entry, folder);
        if (node.CorrelationId == Guid.Empty) node.CorrelationId = corr;
        node.LocalPath = LocalPath(path);        // Protokolle benennen den vollen Pfad
        return node;
    }

    public OverlayNode? Node(string key)
    {
        // Returns the stored instance itself, not a clone.
        using var _ = Gate(LockHolder.NsLookup); return _nodes.GetValueOrDefault(key);
    }

    /// <summary>Liefert die Staging-Datei des Eintrags und legt sie bei Bedarf an (leer oder als Kopie der Quelle).</summary>
    public string EnsureStaging(OverlayNode node, bool truncate, Func<string> source)
    {
        // Die Quelle wird ohne Sperre geholt — ein langsamer Abruf blockiert sonst den Namensraum.
        string? fileName;
        // Reads the current staging file under the lock; an existing one is reused unchanged.
        using (Gate(LockHolder.NsWrite)) fileName = node.StagingFile;
        if (fileName is not null) return fileName;
        // The random 8-digit suffix keeps this name apart from earlier staging files of the node
        // and from concurrent callers.
        var file = NewStagingPath(node.Key + "-" + Guid.NewGuid().ToString("N")[..8]);
        // With truncate the new file is empty; otherwise source supplies a file to copy, and a
        // null result also yields an empty file.
        string? content = truncate ? null : source();
        if (content is not null)
            File.Copy(content, file, overwrite: true);
        else
            using (File.Create(file)) { }
        using var _ = Gate(LockHolder.NsWrite);
        // Another caller may have set a staging file while the lock was released; that file wins
        // and this copy is deleted.
        if (node.StagingFile is not null)
        {
            TryDelete(file);
            return node.StagingFile;
        }
        node.StagingFile = file;
        // The cache content reference is cleared because the staging file now holds the content.
        node.ContentItemId = null;
        node.ContentETag = null;
        node.Size = new FileInfo(file).Length;
        // Raising the version means an upload of an earlier version keeps this staging file; see
        // SyncedUnlocked.
        node.ContentVersion++;
        node.LastChangeUtc = DateTime.UtcNow;
        Persist(node);
        return file;
    }

    /// <summary>Nach einem Schreibvorgang: Größe, Version und Änderungszeit.</summary>
    public void Written(OverlayNode node, long newSize)
    {
        // Updates size, time and version in memory only; the journal write waits for Flush or the
        // last HandleClosed through UnsavedMetadata.
        using var _ = Gate(LockHolder.NsWrite);
        node.Size = newSize;
        node.ModifiedUtc = DateTime.UtcNow;
        node.ContentVersion++;
        node.LastChangeUtc = DateTime.UtcNow;
        node.UnsavedMetadata = true;
    }

    /// <summary>Setzt Anlage-/Änderungszeit (Werte bis zum Jahr 1601 werden ignoriert).</summary>
    public void SetTimes(string path, DateTime? created, DateTime? modified)
    {
        using var _ = Gate(LockHolder.NsWrite);
        var (_, entry) = Resolve(path);
        // Only paths that already have an overlay entry are updated; plain remote items are left
        // as they are.
        if (entry is null || !_nodes.TryGetValue(entry.Key, out var node)) return;
        // Times in the year 1601 or earlier are ignored; the others are converted to UTC.
        if (created is { } c && c.Year > 1601) node.CreatedUtc = c.ToUniversalTime();
        if (modified is { } m && m.Year > 1601) node.ModifiedUtc = m.ToUniversalTime();
        node.UnsavedMetadata = true;
    }

    /// <summary>Schreibt ungesicherte Metadaten ins Journal.</summary>
    public void Flush(OverlayNode node)
    {
        using var _ = Gate(LockHolder.NsWrite);
        if (!node.UnsavedMetadata) return;
        node.UnsavedMetadata = false;
        Persist(node);
    }

    // ─────────────────────────────────── Überlagerung ───────────────────────────────────

    private OverlayNode EnsureOverlay(ViewNode v, ViewNode parent)
    {
        // Reuses an existing entry, so repeated operations act on one instance.
        if (_nodes.TryGetValue(v.Key, out var existing)) return existing;
        var remote = v.RemoteId is null ? null : _remote.GetById(v.RemoteId);
        // The base fields capture the remote state (ETag, CTag, name, parent) that NeedsSync
        // compares against to detect renames and moves. If the remote item is not in the tree, the
        // base parent comes from the parent key through RemoteIdOfKey.
        var node = new OverlayNode
        {
            Key = v.Key, RemoteId = v.RemoteId, ParentKey = parent.Key, Name = v.Name, IsFolder = v.IsFolder,
            Size = v.Size, CreatedUtc = v.CreatedUtc, ModifiedUtc = v.ModifiedUtc,
            BaseETag = v.ETag, BaseCTag = remote?.CTag,
            BaseName = v.Name, BaseParentId = remote?.ParentId ?? RemoteIdOfKey(parent.Key),
            LastChangeUtc = DateTime.UtcNow
        };
        Add(node);
        return node;
    }

    /// <summary>Trägt den Knoten unter seinem Schlüssel, seiner Remote-Kennung und im Elternordner ein.</summary>
    private void Add(OverlayNode n)
    {
        // Overwrites any earlier mapping of this remote id to another key.
        _nodes[n.Key] = n;
        if (n.RemoteId is not null) _byRemote[n.RemoteId] = n.Key;
        // Tombstones go into _nodes and _byRemote, which keeps the remote item hidden, but not
        // into the child map.
        if (!n.Deleted) AddChild(n);
    }

    private void Index(OverlayNode n)
    {
        Add(n);
    }

    private void AddChild(OverlayNode n)
    {
        if (!_children.TryGetValue(n.ParentKey, out var children))
            _children[n.ParentKey] = children = new Dictionary<string, OverlayNode>(StringComparer.OrdinalIgnoreCase);
        children[n.Name] = n;
    }

    private void RemoveChild(OverlayNode n)
    {
        // Removes the entry only if it is this very node, so another node that now holds the name
        // stays in place.
        if (_children.TryGetValue(n.ParentKey, out var children) && children.TryGetValue(n.Name, out var o) && o == n)
            children.Remove(n.Name);
    }

    /// <summary>
    /// Ohne Remote-Kennung verschwindet der Eintrag ganz; mit Kennung bleibt ein Tombstone, der die
    /// Löschung an die SharePoint-Seite meldet.
    /// </summary>
    private void DeleteNode(OverlayNode n)
    {
        // With a remote id the node becomes a journaled tombstone and the remote delete is sent
        // later; without one it never reached the server, so Drop removes it everywhere.
        RemoveChild(n);
        if (n.RemoteId is not null)
        {
            n.Deleted = true;
            n.LastChangeUtc = DateTime.UtcNow;
            // Unter ProtectedRoot bleibt die Staging-Datei erhalten.
            if (n.StagingFile is not null && !ProtectedRoot)
            {
                // Without ProtectedRoot the unsent content of the tombstone is discarded right
                // away.
                TryDelete(n.StagingFile);
                n.StagingFile = null;
            }
            Persist(n);
            return;
        }

        n.LastChangeUtc = DateTime.UtcNow;
        Drop(n);
    }

    /// <summary>
    /// Entfernt einen Knoten aus dem Namensraum, dem Staging-Speicher und dem Journal.
    /// </summary>
    private void Drop(OverlayNode n)
    {
        // Removes the node from the child map, the key map and, if it still owns it, the remote-id
        // map, then its staging file and journal record.
        RemoveChild(n);
        _nodes.Remove(n.Key);
        if (n.RemoteId is not null && _byRemote.TryGetValue(n.RemoteId, out var k) && k == n.Key)
            _byRemote.Remove(n.RemoteId);
        if (n.StagingFile is not null) TryDelete(n.StagingFile);
        _journal.Delete(Context.Scope, n.Key);
    }

    private void Persist(OverlayNode n)
    {
        if (!_nodes.ContainsKey(n.Key)) return;     // bereits verworfen
        // Mit Kennung, ohne Abweichung und ohne Staging-Datei gibt es nichts zu journalisieren.
        if (n.RemoteId is not null && !NeedsSync(n) && n.StagingFile is null)
        {
            // A node identical to its remote base needs no journal record, so any stored record is
            // removed.
            _journal.Delete(Context.Scope, n.Key);
            return;
        }

        _journal.Upsert(Context, n);
    }

    public bool NeedsSync(OverlayNode n)
    {
        // Without a remote id: a first upload is pending unless the node is deleted or local-only.
        if (n.RemoteId is null) return !n.Deleted && !n.LocalOnly;
        // With a remote id: a tombstone means a remote delete, and a staging file means content to
        // upload.
        if (n.Deleted || n.StagingFile is not null) return true;
        // A name differing from the base is a pending rename; a parent mapping to another remote
        // id than the base parent is a pending move.
        if (!string.Equals(n.Name, n.BaseName, StringComparison.Ordinal)) return true;
        return !string.Equals(RemoteIdOfKey(n.ParentKey), n.BaseParentId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Sucht eine innerhalb von <see cref="PatternWindow"/> gelöschte oder weggebenannte Datei, die
    /// zuletzt unter diesem Namen in diesem Ordner auf der SharePoint-Seite lag (Speichermuster).
    /// </summary>
    private OverlayNode? FindVacated(string parentKey, string name, OverlayNode exclude)
    {
        // Timed as the save-pattern detection step.
        var timer = Steps.Start();
        string? parentRemote = RemoteIdOfKey(parentKey);
        var now = DateTime.UtcNow;
        // Candidates are other files with a remote id changed within PatternWindow whose base name
        // (case-insensitive) and base parent match, and which are either deleted or local-only
        // after leaving their base place. The most recently changed one wins.
        var result = _nodes.Values
            .Where(o => o != exclude && o.RemoteId is not null && !o.IsFolder
                        && now - o.LastChangeUtc <= PatternWindow
                        && string.Equals(o.BaseName, name, StringComparison.OrdinalIgnoreCase)
                        && o.BaseParentId == parentRemote
                        && (o.Deleted || (o.LocalOnly && IsVacatedUnlocked(o))))
            .OrderByDescending(o => o.LastChangeUtc).FirstOrDefault();
        Steps.End(Step.SafeSaveDetect, ref timer);
        return result;
    }

    /// <summary>Liegt der Eintrag nicht mehr unter seinem Basisnamen bzw. in seinem Basisordner?</summary>
    private bool IsVacatedUnlocked(OverlayNode o)
    {
        // True when the current name differs from the base name, ignoring case, or the current
        // parent maps to a different remote id.
        return o.RemoteId is not null
            && (!string.Equals(o.Name, o.BaseName, StringComparison.OrdinalIgnoreCase)
                || RemoteIdOfKey(o.ParentKey) != o.BaseParentId);
    }

    /// <summary>
    /// Neue, noch nicht hochgeladene Datei, die innerhalb von <see cref="PatternWindow"/> den alten
    /// Platz dieses weggebenannten Eintrags eingenommen hat.
    /// </summary>
    private OverlayNode? VacatedOccupant(OverlayNode n)
    {
        // Only a live, uploadable file that left its base place within PatternWindow can have an
        // occupant.
        if (n.IsFolder || n.Deleted || n.LocalOnly || !IsVacatedUnlocked(n)
            || DateTime.UtcNow - n.LastChangeUtc > PatternWindow)
            return null;
        // The occupant is a new uploadable file without remote id whose name and parent match the
        // base place; the first match in map order is taken.
        return _nodes.Values.FirstOrDefault(o => o != n && !o.Deleted && !o.IsFolder && o.RemoteId is null
            && !o.LocalOnly && string.Equals(o.Name, n.BaseName, StringComparison.OrdinalIgnoreCase)
            && RemoteIdOfKey(o.ParentKey) == n.BaseParentId);
    }

    // ─────────────────────────────────── Cache-Verweise ───────────────────────────────────

    /// <summary>Cache-Dateien, auf die Überlagerungseinträge ohne eigene Staging-Datei verweisen.</summary>
    public List<string> PinnedCacheFiles()
    {
        using var _ = Gate(LockHolder.Mount);
        // Lists the cache files read by live overlay entries without a staging file, such as a
        // renamed-away source after AdoptIdentity.
        return _nodes.Values
            .Where(o => !o.Deleted && o.StagingFile is null && o.ContentItemId is not null)
            .Select(o => ReadCache.FileNameFor(Context.DriveId, o.ContentItemId!, o.ContentETag)).ToList();
    }

    /// <summary>ETags, unter denen Einträge Inhalt des Elements <paramref name="itemId"/> referenzieren.</summary>
    public List<string> ReferencedContent(string itemId)
    {
        using var _ = Gate(LockHolder.Mount);
        // Distinct ETags of live entries that read content of itemId from the cache rather than
        // from a staging file.
        return _nodes.Values.Where(o => !o.Deleted && o.StagingFile is null
                                        && o.ContentItemId == itemId)
            .Select(o => o.ContentETag!).Distinct().ToList();
    }

    // ─────────────────────────────────── Abgleich ───────────────────────────────────

    /// <summary>
    /// Die Zieldatei übernimmt die Remote-Identität der Quelle — genau ein Upload als neue Version
    /// statt Löschen und Neuanlage.
    /// </summary>
    private void AdoptIdentity(OverlayNode target, OverlayNode source, string pattern, string? process)
    {
        // The target takes the source's remote id and base fields, so its upload becomes a new
        // version of that item; the source loses all of them.
        var remoteId = source.RemoteId!;
        target.RemoteId = remoteId;
        target.BaseETag = source.BaseETag;
        target.BaseCTag = source.BaseCTag;
        target.BaseName = source.BaseName;
        target.BaseParentId = source.BaseParentId;
        var originalCorrelation = source.CorrelationId;
        // The target keeps its own correlation id if it already has one.
        if (target.CorrelationId == Guid.Empty) target.CorrelationId = source.CorrelationId;
        target.SavePattern = pattern;
        // The remote item is now hidden behind the target.
        _byRemote[remoteId] = target.Key;
        source.RemoteId = null;
        source.BaseETag = source.BaseCTag = source.BaseName = source.BaseParentId = null;
        // A deleted source has nothing left to send and is removed; a live source stays as a
        // local-only file.
        if (source.Deleted)
        {
            Drop(source);
        }
        else
        {
            // Die weggebenannte Quelle verweist ohne eigene Staging-Datei weiter auf den bisherigen Inhalt
            // und bleibt lokal.
            if (source.StagingFile is null)
            {
                // The kept source still reads the old content from the cache, under the
                // transferred id and the base ETag copied to the target just above.
                source.ContentItemId ??= remoteId;
                source.ContentETag ??= target.BaseETag;
            }
            source.LocalOnly = true;
            Persist(source);
        }

        _log.Write(new LogEntry
        {
            Category = LogCategory.PatternDetection, Severity = LogSeverity.Info, Operation = "Speichermuster erkannt",
            Result = pattern, SavePattern = pattern, DriveLetter = Context.DriveLetter,
            DriveId = Context.DriveId, ItemId = remoteId, LocalPath = target.LocalPath, ProcessName = process,
            CorrelationId = target.CorrelationId, ETagBefore = target.BaseETag,
            Message = $"„{target.Name}“ übernimmt die Identität des bisherigen Elements (Item-ID {remoteId}); " +
                      $"es entsteht genau ein Upload als neue Version. " +
                      $"Vorgang des bisherigen Elements (Wegbenennen bzw. Löschen): {originalCorrelation}."
        });
    }

    /// <summary>Ist <paramref name="ancestorKey"/> Vorfahr des Knotens (Schleifenschutz beim Verschieben)?</summary>
    private bool IsAncestor(string ancestorKey, string key)
    {
        // Walks parents through the overlay first, then the remote tree, mapping a remote parent
        // id back to its overlay key; the walk is capped at 256 steps.
        for (int depth = 0; depth < 256; depth++)
        {
            if (key == ancestorKey) return true;
            if (_nodes.TryGetValue(key, out var node))
            {
                key = node.ParentKey;
                continue;
            }

            var info = _remote.GetById(key);
            if (info is null || info.ParentId is null) return false;
            key = _byRemote.TryGetValue(info.ParentId, out var k) ? k : info.ParentId;
        }

        return false;
    }

    /// <summary>
    /// Folder activity later delays pending items in that folder.
    /// </summary>
    private void Touch(string folderKey) => _folderActivity[folderKey] = DateTime.UtcNow;

    /// <summary>
    /// Colons in keys become underscores, e.g. "L:abc" becomes "L_abc.dat".
    /// </summary>
    private string NewStagingPath(string key)
        => _staging.NewPath(_scopeFolder, key.Replace(':', '_') + ".dat");

    /// <summary>Einträge, deren Inhalt auf einem anderen Host liegt.</summary>
    public IReadOnlyList<OverlayNode> Elsewhere
    {
        // Returns Clone() results rather than the stored nodes.
        get { using var _ = Gate(LockHolder.Mount); return _elsewhere.Select(n => n.Clone()).ToList(); }
    }

    /// <summary>Einträge, deren Inhalt fehlt.</summary>
    public IReadOnlyList<OverlayNode> MissingContent
    {
        get { using var _ = Gate(LockHolder.Mount); return _nodes.Values.Where(n => n.MissingContent).Select(n => n.Clone()).ToList(); }
    }

    /// <summary>Alle Staging-Dateien des Namensraums.</summary>
    public IReadOnlyList<string> StagingFiles
    {
        get { using var _ = Gate(LockHolder.Mount); return _nodes.Values.Where(n => n.StagingFile is not null).Select(n => n.StagingFile!).ToList(); }
    }

    /// <summary>
    /// Host des Eigentümers, wenn der Pfad einen Eintrag meint, dessen Inhalt dort liegt.
    /// </summary>
    public string? ElsewhereHostFor(string path)
    {
        using var _ = Gate(LockHolder.NsLookup);
        return ElsewhereHostForUnlocked(path);
    }

    private string? ElsewhereHostForUnlocked(string path)
    {
        // Nothing can match when no entry is set aside.
        if (_elsewhere.Count == 0) return null;
        var node = Resolve(path).Entry;
        var renamedTo = LocalPath(path);
        foreach (var e in _elsewhere)
        {
            // An uploaded entry is recognised through the resolved item's remote id, ignoring
            // case, wherever that item now sits.
            if (e.RemoteId is not null && node?.RemoteId is not null
                && string.Equals(e.RemoteId, node.RemoteId, StringComparison.OrdinalIgnoreCase))
            {
                return e.ElsewhereHost;
            }

            // Ein noch nie hochgeladener Eintrag wird über seinen Pfad erkannt.
            if (e.RemoteId is null && string.Equals(e.LocalPath, renamedTo, StringComparison.OrdinalIgnoreCase))
            {
                return e.ElsewhereHost;
            }
        }

        return null;
    }

    /// <summary>
    /// Ausstehende Einträge mit Angabe, ob ein Handle offen ist, und ihrem Pfad.
    /// </summary>
    public IReadOnlyList<(OverlayNode Node, bool Open, string Path)> PendingSnapshot()
    {
        List<(OverlayNode, bool)> pending;
        // The snapshot is taken under the lock; PathOf runs afterwards because it takes the lock
        // itself.
        using (Gate(LockHolder.QueueScan))
        {
            pending = _nodes.Values.Where(NeedsSync).Select(n => (n.Clone(), _open.GetValueOrDefault(n.Key) > 0)).ToList();
        }

        return pending.Select(x => (x.Item1, x.Item2, PathOf(x.Item1))).ToList();
    }

    /// <summary>
    /// Verwirft einen Eintrag samt lokaler Fassung, wenn sein Inhalt seit der Anzeige unverändert ist,
    /// kein Handle offen ist und ein Ordner keine Überlagerungskinder hat.
    /// </summary>
    public bool AdminClose(string key, long expectedContentVersion)
    {
        using (Gate(LockHolder.QueueSynced))
        {
            // Refused if the content changed since the caller read expectedContentVersion, or if
            // any handle is open.
            if (!_nodes.TryGetValue(key, out var node) || node.ContentVersion != expectedContentVersion
                || _open.GetValueOrDefault(key) > 0)
            {
                return false;
            }

            // A folder is only discarded when no overlay node names it as parent.
            if (node.IsFolder && HasOverlayChildren(key))
            {
                return false;
            }

            // Drop deletes the staging file and the journal record, so the local change is gone.
            Drop(node);
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>Verwirft einen Eintrag, dessen Inhalt auf einem anderen Host liegt.</summary>
    public bool AdminCloseElsewhere(string key)
    {
        using (Gate(LockHolder.QueueSynced))
        {
            // Only the journal record is removed here; no staging file is touched.
            var node = _elsewhere.FirstOrDefault(x => x.Key == key);
            if (node is null)
            {
                return false;
            }

            _elsewhere.Remove(node);
            _journal.Delete(Context.Scope, key);
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Übernimmt einen Eintrag eines anderen Hosts mit der hier vorliegenden Inhaltsdatei.
    /// Liefert <c>false</c>, wenn der Eintrag nicht mehr am anderen Standort steht oder hier schon existiert.
    /// </summary>
    public bool AdoptElsewhere(string key, string stagingFile, string hostName)
    {
        using (Gate(LockHolder.QueueUpdate))
        {
            var node = _elsewhere.FirstOrDefault(x => x.Key == key);
            // Refused if the key is already indexed here.
            if (node is null || _nodes.ContainsKey(key))
            {
                return false;
            }

            _elsewhere.Remove(node);
            // The node now reads its content from the given file and becomes a normal pending
            // entry.
            node.StagingFile = stagingFile;
            node.ElsewhereHost = null;
            node.ContentHost = hostName;
            node.LastChangeUtc = DateTime.UtcNow;
            // Index comes before Persist, since Persist requires the node in _nodes.
            Index(node);
            Persist(node);
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Nimmt Einträge wieder auf, deren Cache-Stammverzeichnis wieder erreichbar ist; liefert deren Anzahl.
    /// </summary>
    public int RecheckUnreachable()
    {
        int taken = 0;
        using (Gate(LockHolder.QueueUpdate))
        {
            // ToList copies the matches, so _elsewhere can be changed inside the loop.
            foreach (var node in _elsewhere.Where(x => x.ContentUnreachable && x.StagingFile is not null && File.Exists(x.StagingFile)).ToList())
            {
                // An entry whose key is already indexed stays in _elsewhere.
                if (_nodes.ContainsKey(node.Key))
                {
                    continue;
                }

                _elsewhere.Remove(node);
                node.ContentUnreachable = false;
                node.ElsewhereHost = null;
                node.LastChangeUtc = DateTime.UtcNow;
                Index(node);
                Persist(node);
                taken++;
                _log.Write(new LogEntry
                {
                    Category = LogCategory.Storage, Severity = LogSeverity.Info,
                    Operation = "Inhalt wieder erreichbar", Result = "Wird hochgeladen",
                    DriveLetter = Context.DriveLetter, DriveId = Context.DriveId, ItemId = node.RemoteId,
                    LocalPath = node.LocalPath, CorrelationId = node.CorrelationId,
                    Message = "Das Cache-Stammverzeichnis ist wieder erreichbar; die gespeicherte Fassung wird jetzt hochgeladen."
                });
            }
        }

        if (taken > 0) Changed?.Invoke();
        return taken;
    }

    /// <summary>Setzt die Fehlversuche zurück; <c>true</c>, wenn der Eintrag besteht.</summary>
    public bool ResetAttempts(string key)
    {
        using (Gate(LockHolder.QueueUpdate))
        {
            if (!_nodes.TryGetValue(key, out var node)) return false;
            // Clears the retry count, next attempt time and last error, then journals the node.
            node.Attempts = 0;
            node.NextAttemptUtc = null;
            node.LastError = null;
            node.LastErrorKind = null;
            Persist(node);
            return true;
        }
    }

    private void ThrowIfElsewhere(string path)
    {
        // Called with the lock held.
        string? host = ElsewhereHostForUnlocked(path);
        if (host is not null)
        {
            throw new ElsewhereException(host, LocalPath(path));
        }
    }

    private void LogOp(OverlayNode n, string operation, string? process, string? message = null)
        => _log.Write(new LogEntry
        {
            Category = LogCategory.FileOperation, Severity = LogSeverity.Info, Operation = operation,
            Result = "Lokal ausgeführt, im Journal", DriveLetter = Context.DriveLetter, DriveId = Context.DriveId,
            ItemId = n.RemoteId, LocalPath = n.LocalPath, ProcessName = process, CorrelationId = n.CorrelationId,
            Message = message ?? ((n.LocalOnly && n.RemoteId is null)
                ? "Temp-/Sperrdatei, bleibt lokal."
                : null)
        });

    /// <summary>
    /// First 16 hex digits, i.e. 8 bytes, of the SHA-256 of the UTF-8 text.
    /// </summary>
    internal static string Hash(string s)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s)))[..16];

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Bestmöglich: eine noch belegte Datei bleibt liegen.
        }
    }

    // ─────────────────────────────────── Upload-Planung ───────────────────────────────────

    /// <summary>Ein ausstehender Eintrag für den Upload-Planer.</summary>
    public sealed record SyncItem(
        OverlayNode Node, string? ParentRemoteId, int Depth, bool HasOpenHandles, DateTime QuietSinceUtc,
        TimeSpan PatternWindow, bool HasPendingChildren,
        DateTime DeleteHoldUntilUtc = default, bool WaitsForVacate = false);

    /// <summary>Ergebnis von <see cref="RollbackDeletes"/>.</summary>
    public sealed record RollbackResult(
        int Restored, int AlreadySent, int RevertedToServer, List<TreeChange> Changes);

    /// <summary>Alle ausstehenden Einträge mit ihren Planungsdaten.</summary>
    public List<SyncItem> PendingItems()
    {
        using var _ = Gate(LockHolder.QueueScan);
        var pending = _nodes.Values.Where(NeedsSync).ToList();
        // Parent keys of pending nodes; a pending node whose key is in this set has pending
        // children.
        var parentsWithPending = pending.Select(n => n.ParentKey).ToHashSet(StringComparer.Ordinal);
        var deleteHold = DeleteHoldUntilUnlocked();
        // Places left by pending entries that moved away, as "baseParentId|baseName", compared
        // case-insensitively.
        var vacatedPlaces = pending.Where(o => !o.Deleted && IsVacatedUnlocked(o))
            .Select(o => o.BaseParentId + "|" + o.BaseName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var items = new List<SyncItem>();
        foreach (var node in pending)
        {
            // The item counts as quiet since the latest of its own change, its last close and the
            // last activity in its parent folder; missing entries read as DateTime.MinValue.
            var quietSince = new[]
            {
                node.LastChangeUtc, _lastClose.GetValueOrDefault(node.Key), _folderActivity.GetValueOrDefault(node.ParentKey)
            }.Max();
            // A writer always counts; for .mdb and .accdb files any open handle counts.
            bool openHandles = _writers.GetValueOrDefault(node.Key) > 0
                               || IsFileDatabase(node.Name) && _open.GetValueOrDefault(node.Key) > 0;
            string? parentRemote = RemoteIdOfKey(node.ParentKey);
            // A new file at a place whose original is still pending to move away is flagged.
            // Example: "doc.docx" renamed to the uploadable name "doc.old", then a new "doc.docx"
            // created: the new file gets WaitsForVacate.
            bool waitsForVacate = node.RemoteId is null && !node.Deleted && vacatedPlaces.Count > 0
                                  && vacatedPlaces.Contains(parentRemote + "|" + node.Name);
            // Tombstones carry the current delete hold; other items pass default.
            items.Add(new SyncItem(node, parentRemote, Depth(node), openHandles, quietSince, PatternWindow,
                parentsWithPending.Contains(node.Key), node.Deleted ? deleteHold : default, waitsForVacate));
        }

        return items;
    }

    /// <summary>Planungsdaten eines Eintrags; null, wenn er nicht (mehr) aussteht.</summary>
    public SyncItem? PendingItem(string key)
    {
        using var _ = Gate(LockHolder.QueueScan);
        if (!_nodes.TryGetValue(key, out var node) || !NeedsSync(node))
        {
            return null;
        }

        var quietSince = new[]
        {
            node.LastChangeUtc, _lastClose.GetValueOrDefault(node.Key), _folderActivity.GetValueOrDefault(node.ParentKey)
        }.Max();
        bool openHandles = _writers.GetValueOrDefault(node.Key) > 0
                           || IsFileDatabase(node.Name) && _open.GetValueOrDefault(node.Key) > 0;
        string? parentRemote = RemoteIdOfKey(node.ParentKey);
        // Same test as in PendingItems, done by scanning all nodes for this one item.
        bool waitsForVacate = node.RemoteId is null && !node.Deleted && _nodes.Values.Any(o => o != node && NeedsSync(o)
            && !o.Deleted && IsVacatedUnlocked(o)
            && string.Equals(o.BaseParentId, parentRemote, StringComparison.OrdinalIgnoreCase)
            && string.Equals(o.BaseName, node.Name, StringComparison.OrdinalIgnoreCase));
        bool hasPendingChildren = _nodes.Values.Any(o => o.ParentKey == node.Key && NeedsSync(o));
        return new SyncItem(node, parentRemote, Depth(node), openHandles, quietSince, PatternWindow,
            hasPendingChildren, node.Deleted ? DeleteHoldUntilUnlocked() : default, waitsForVacate);
    }

    /// <summary>Zahl der ausstehenden Einträge.</summary>
    public int PendingCount
    {
        get { using var _ = Gate(LockHolder.QueueScan); return _nodes.Values.Count(NeedsSync); }
    }

    /// <summary>Kurzinfo zu allen ausstehenden Einträgen.</summary>
    public IReadOnlyList<PendingInfo> PendingNodes()
    {
        using var _ = Gate(LockHolder.QueueScan);
        // Size is reported only for entries with a staging file, since only those have content to
        // upload.
        return _nodes.Values.Where(NeedsSync)
            .Select(n => new PendingInfo(n.StagingFile is not null ? n.Size : 0, n.StagingFile is not null,
                n.ContentHost, n.MissingContent, n.LastChangeUtc))
            .ToList();
    }

    /// <summary>Zahl der Überlagerungs-Vorfahren eines Knotens.</summary>
    private int Depth(OverlayNode n)
    {
        // Counts only ancestors present in the overlay, capped at 256; a node directly under a
        // plain remote folder has depth 0.
        int depth = 0;
        string key = n.ParentKey;
        while (depth < 256 && _nodes.TryGetValue(key, out var parent))
        {
            depth++;
            key = parent.ParentKey;
        }

        return depth;
    }

    public T Locked<T>(Func<T> action)
    {
        // Runs the callback while holding the namespace lock.
        using var _ = Gate(LockHolder.QueueUpdate);
        return action();
    }

    public void Locked(Action action)
    {
        using var _ = Gate(LockHolder.QueueUpdate);
        action();
    }

    /// <summary>Übernimmt das Ergebnis eines erfolgreichen Uploads.</summary>
    public void Synced(OverlayNode n, RemoteItem item, long uploadedContentVersion)
    {
        using (Gate(LockHolder.QueueSynced))
        {
            SyncedUnlocked(n, item, uploadedContentVersion);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// True only if this instance is still the one stored for its key.
    /// </summary>
    private bool IsCurrentUnlocked(OverlayNode n)
        => _nodes.TryGetValue(n.Key, out var current) && current == n;

    public bool IsCurrent(OverlayNode n)
    {
        using var _ = Gate(LockHolder.QueueUpdate);
        return IsCurrentUnlocked(n);
    }

    /// <summary>
    /// A first upload is obsolete when the node was dropped or replaced, deleted, already has a
    /// remote id, or became local-only meanwhile.
    /// </summary>
    private bool FirstUploadObsoleteUnlocked(OverlayNode n)
        => !IsCurrentUnlocked(n) || n.Deleted || n.RemoteId is not null || n.LocalOnly;

    /// <summary>Ist der erste Upload eines Eintrags inzwischen überholt (verworfen, gelöscht, schon hochgeladen, nur lokal)?</summary>
    public bool FirstUploadObsolete(OverlayNode n)
    {
        using var _ = Gate(LockHolder.QueueUpdate);
        return FirstUploadObsoleteUnlocked(n);
    }

    /// <summary>
    /// Abschluss eines ersten Uploads. Ist der Eintrag inzwischen überholt, wird das neue Remote-Objekt
    /// einem gleichnamigen neuen Eintrag zugeordnet oder als Tombstone zum Löschen vorgemerkt.
    /// </summary>
    public FirstUploadOutcome FirstUploadDone(OverlayNode n, RemoteItem item, long uploadedContentVersion,
        bool renameToUploadedName = false)
    {
        FirstUploadOutcome outcome;
        using (Gate(LockHolder.QueueSynced))
        {
            if (!FirstUploadObsoleteUnlocked(n))
            {
                // The server may have assigned another name; RemoveChild and AddChild bracket the
                // change so the child map follows it.
                if (renameToUploadedName)
                {
                    RemoveChild(n);
                    n.Name = item.Name;
                    AddChild(n);
                }

                // Normal case: the node takes the uploaded item as its remote identity.
                SyncedUnlocked(n, item, uploadedContentVersion);
                outcome = FirstUploadOutcome.Synced;
            }
            else if (_nodes.ContainsKey(item.ItemId) || _byRemote.ContainsKey(item.ItemId))
            {
                // The uploaded object is already mapped to some node, so only the remote tree is
                // updated.
                _remote.Apply([item], false);
                outcome = FirstUploadOutcome.AlreadyKnown;
            }
            else
            {
                // The uploaded object exists on the server, but no node owns it any more.
                _remote.Apply([item], false);
                // Parent key: the overlay key of the item's parent if mapped, else the parent's
                // remote id, else the node's old parent.
                string parentKey = item.ParentId is not null && _byRemote.TryGetValue(item.ParentId, out var mapped)
                    ? mapped
                    : item.ParentId ?? n.ParentKey;
                // A twin is a new uploadable node of the same kind, name and parent, created while
                // the upload was running.
                var twin = _nodes.Values.FirstOrDefault(o => o != n && !o.Deleted && o.IsFolder == item.IsFolder
                    && o.RemoteId is null && !o.LocalOnly
                    && string.Equals(o.Name, item.Name, StringComparison.OrdinalIgnoreCase)
                    && RemoteIdOfKey(o.ParentKey) == item.ParentId);
                if (twin is { IsFolder: true })
                {
                    // A twin folder simply takes over the uploaded item; -1 matches no content
                    // version, so no staging file is removed.
                    SyncedUnlocked(twin, item, -1);
                    outcome = FirstUploadOutcome.Adopted;
                }
                else
                {
                    string? localPath = n.LocalPath;
                    // Otherwise the server object becomes a tombstone keyed by its item id, so its
                    // delete is sent later. The local path keeps the node's folder with the server
                    // name: "Z:\a\x.tmp" with item name "x.docx" gives "Z:\a\x.docx".
                    var tombstone = new OverlayNode
                    {
                        Key = item.ItemId, RemoteId = item.ItemId, ParentKey = parentKey, Name = item.Name,
                        IsFolder = item.IsFolder, Size = item.Size, CreatedUtc = item.CreatedUtc, ModifiedUtc = item.ModifiedUtc,
                        BaseETag = item.ETag, BaseCTag = item.CTag, BaseName = item.Name, BaseParentId = item.ParentId,
                        Deleted = true, LastChangeUtc = n.LastChangeUtc, CorrelationId = n.CorrelationId,
                        LocalPath = localPath is null ? null : localPath[..(localPath.LastIndexOf('\\') + 1)] + item.Name
                    };
                    // Indexed first, because Persist skips nodes not in _nodes.
                    Add(tombstone);
                    if (twin is not null)
                    {
                        // A twin file adopts the tombstone's identity, which drops the tombstone
                        // and turns its own upload into a new version of that object.
                        AdoptIdentity(twin, tombstone, "Neuanlage während des ersten Uploads", null);
                        Persist(twin);
                        outcome = FirstUploadOutcome.Adopted;
                    }
                    else
                    {
                        Persist(tombstone);
                        outcome = FirstUploadOutcome.Tombstone;
                    }
                }
            }
        }

        Changed?.Invoke();
        return outcome;
    }

    private void SyncedUnlocked(OverlayNode n, RemoteItem item, long uploadedContentVersion)
    {
        // A node dropped or replaced since the upload started only updates the remote tree.
        if (!IsCurrentUnlocked(n))
        {
            _remote.Apply([item], false);
            return;
        }

        // Ein nicht mehr gesendeter Tombstone derselben Kennung ist überholt.
        if (_byRemote.TryGetValue(item.ItemId, out var holderKey) && _nodes.TryGetValue(holderKey, out var stale)
            && stale != n && stale.Deleted && !_sending.Contains(stale.Key))
        {
            // Drop also removes the stale tombstone's _byRemote mapping, because it still owns it,
            // before n claims the id.
            Drop(stale);
        }

        if (n.RemoteId != item.ItemId)
        {
            // The old mapping is removed only if it still points at this node.
            if (n.RemoteId is not null && _byRemote.TryGetValue(n.RemoteId, out var k) && k == n.Key)
            {
                _byRemote.Remove(n.RemoteId);
            }

            n.RemoteId = item.ItemId;
            _byRemote[item.ItemId] = n.Key;
        }

        // The base now equals the server state, so NeedsSync turns false unless a later rename,
        // move or write is still pending.
        n.BaseETag = item.ETag;
        n.BaseCTag = item.CTag;
        n.BaseName = item.Name;
        n.BaseParentId = item.ParentId;
        // The cache content reference and the retry and upload-session state are reset.
        n.ContentItemId = null;
        n.ContentETag = null;
        n.Attempts = 0;
        n.LastError = null;
        n.NextAttemptUtc = null;
        n.UploadSessionUrl = null;
        n.UploadSessionBinding = null;
        // Die Staging-Datei fällt nur weg, wenn seit dem Upload nicht weiter geschrieben wurde.
        if (n.StagingFile is not null && uploadedContentVersion >= 0 && n.ContentVersion == uploadedContentVersion)
        {
            // Example: version 3 was uploaded; if a write raised it to 4 meanwhile, the staging
            // file stays and the node remains pending.
            TryDelete(n.StagingFile);
            n.StagingFile = null;
            n.ContentMismatches = 0;
        }

        _remote.Apply([item], false);
        // After a first upload the node keeps its local key, so its overlay children are moved
        // under the new item id, which Child and ChildrenOf look up as the folder's remote id. The
        // folder's activity time moves with them.
        if (n.Key != item.ItemId)
        {
            foreach (var child in _nodes.Values.Where(c => c.ParentKey == n.Key).ToList())
            {
                RemoveChild(child);
                child.ParentKey = item.ItemId;
                if (!child.Deleted)
                {
                    AddChild(child);
                }

                // Each moved child is persisted, since its parent key changed.
                Persist(child);
            }

            if (_folderActivity.Remove(n.Key, out var activity))
            {
                _folderActivity[item.ItemId] = activity;
            }
        }

        Persist(n);
        // Sweep may remove the node at once if nothing differs any more.
        Sweep(n);
    }

    /// <summary>Abschluss einer gesendeten Löschung.</summary>
    public void DeleteDone(OverlayNode n, RemoteItem? deletedItem)
    {
        using (Gate(LockHolder.QueueSynced))
        {
            if (deletedItem is not null)
            {
                // The deleted item is applied to the remote tree as deleted before the tombstone
                // is removed.
                _remote.Apply([deletedItem with { Deleted = true }], false);
            }

            Drop(n);
        }

        Changed?.Invoke();
    }

    /// <summary>Verwirft die lokale Änderung und übernimmt den aktuellen Serverstand.</summary>
    public void Revert(OverlayNode n, RemoteItem? current)
    {
        using (Gate(LockHolder.QueueSynced))
        {
            if (current is not null)
            {
                // The server's current state replaces the local change; Drop deletes the staging
                // file and journal record.
                _remote.Apply([current], false);
            }

            Drop(n);
        }

        Changed?.Invoke();
    }

    public void RenameLocal(OverlayNode n, string newName)
    {
        using var _ = Gate(LockHolder.QueueUpdate);
        if (!IsCurrentUnlocked(n))
        {
            return;
        }

        // Only the current name changes, not the base name, so NeedsSync sees a pending rename.
        RemoveChild(n);
        n.Name = newName;
        AddChild(n);
        Persist(n);
    }

    public void SaveState(OverlayNode n)
    {
        using var _ = Gate(LockHolder.QueueUpdate);
        // Journals the node's current state, e.g. fields the caller set under Locked.
        Persist(n);
    }

    /// <summary>Entfernt einen Überlagerungsknoten, der nichts mehr von der Remote-Seite abweicht.</summary>
    private void Sweep(OverlayNode n)
    {
        // Kept while anything is pending, content is staged or a handle is open.
        if (NeedsSync(n) || n.StagingFile is not null || _open.GetValueOrDefault(n.Key) != 0)
        {
            return;
        }

        // A local-only file without remote id exists only in the overlay; dropping it would delete
        // it, since nothing remote shows it.
        if (n.LocalOnly && n.RemoteId is null)
        {
            return;
        }

        // An entry with overlay children is kept, because those children reference its key.
        if (!HasOverlayChildren(n.Key))
        {
            Drop(n);
        }
    }

    private bool HasOverlayChildren(string key) => _nodes.Values.Any(o => o.ParentKey == key);

    public bool HasLocalChildren(string key)
    {
        using var _ = Gate(LockHolder.NsLookup);
        return HasOverlayChildren(key);
    }

    public void SweepAll()
    {
        using var _ = Gate(LockHolder.QueueSweep);
        foreach (var node in _nodes.Values.ToList())
        {
            // Skips nodes no longer in the map.
            if (_nodes.ContainsKey(node.Key))
            {
                Sweep(node);
            }
        }
    }

    /// <summary>Protokollpfad eines Knotens; ohne geladenen Remote-Stamm der zuletzt bekannte Pfad.</summary>
    public string PathOf(OverlayNode n)
    {
        using (Gate(LockHolder.NsLookup))
        {
            // Without a loaded remote root the tree cannot be walked, so the last recorded path is
            // used.
            if (_remote.GetById(_remote.RootItemId) is null && n.LocalPath is not null)
            {
                return n.LocalPath;
            }
        }

        // RelativePathOf takes the lock itself.
        return LocalPath(RelativePathOf(n));
    }

    /// <summary>Pfad des Knotens relativ zum Stamm.</summary>
    public string RelativePathOf(OverlayNode n)
    {
        using var _ = Gate(LockHolder.NsLookup);
        var parts = new List<string> { n.Name };
        string key = n.ParentKey;
        // Stops at either root id, at an item with no known parent, or after 256 steps.
        for (int depth = 0; depth < 256 && key != _remote.RootItemId && key != Context.RootItemId; depth++)
        {
            if (_nodes.TryGetValue(key, out var node))
            {
                parts.Add(node.Name);
                key = node.ParentKey;
                continue;
            }

            var info = _remote.GetById(key);
            if (info?.ParentId is null)
            {
                break;
            }

            parts.Add(info.Name);
            key = info.ParentId;
        }

        parts.Reverse();
        // Example: "c.txt" under overlay folder "b" under remote folder "a" gives "\a\b\c.txt".
        return "\\" + string.Join('\\', parts);
    }

    /// <summary>
    /// Sichert eine nicht hochgeladene Fassung (Knoten, Pfad, Grund) und liefert den Sicherungspfad
    /// oder null.
    /// </summary>
    public Func<OverlayNode, string, string?, string?>? SaveUnsent { get; set; }

    /// <summary>
    /// Nimmt lokale Löschungen zurück, die noch nicht gesendet werden. Ist der alte Platz belegt oder
    /// fehlt der Ordner, wird eine nicht hochgeladene Fassung gesichert und verworfen oder — wenn das
    /// Sichern nicht gelingt — unter eigenem Namen wieder eingehängt.
    /// </summary>
    public RollbackResult RollbackDeletes()
    {
        var changes = new List<TreeChange>();
        int restored = 0, alreadySent = 0, dropped = 0;
        using (Gate(LockHolder.NsRollback))
        {
            // Oberste Einträge zuerst, damit Kinder ihren Elternordner wieder vorfinden.
            var removed = _nodes.Values.Where(n => n.Deleted).OrderBy(Depth).ToList();
            foreach (var node in removed)
            {
                // Deletes already being sent cannot be taken back and are only counted.
                if (_sending.Contains(node.Key))
                {
                    alreadySent++;
                }
                else if (ParentVisible(node.ParentKey) && !NameTaken(node))
                {
                    // Restored in place when the parent is visible and no other node holds the
                    // name.
                    node.Deleted = false;
                    node.LastChangeUtc = DateTime.UtcNow;
                    AddChild(node);
                    Persist(node);
                    restored++;
                }
                else if (node.StagingFile is not null && File.Exists(node.StagingFile) && !SaveBeforeRollback(node))
                {
                    // Reached when the place is taken or the parent is gone and saving the unsent
                    // content failed: the entry is kept under a new name so its content is not
                    // lost.
                    Reattach(node);
                    restored++;
                }
                else
                {
                    // Otherwise (content saved, or no staging file) the tombstone is discarded; an
                    // overlaid remote item then shows its server state again.
                    Drop(node);
                    dropped++;
                }
            }

            // Entries restored in place or reattached are reported as added, then swept, which
            // removes those that match the server again.
            foreach (var node in removed.Where(t => _nodes.ContainsKey(t.Key) && !t.Deleted))
            {
                changes.Add(new TreeChange(TreeChangeKind.Added, RelativePathOf(node), node.IsFolder));
                Sweep(node);
            }

            if (restored + dropped > 0)
            {
                // Restarts the delete hold used under ProtectedRoot.
                _lastDeleteUtc = DateTime.UtcNow;
            }
        }

        if (restored + dropped > 0)
        {
            Changed?.Invoke();
        }

        // Dropped entries are reported as RevertedToServer.
        return new RollbackResult(restored, alreadySent, dropped, changes);
    }

    /// <summary>
    /// Sichert die nicht hochgeladene Fassung über <see cref="SaveUnsent"/>; <c>true</c>, wenn das gelang.
    /// </summary>
    private bool SaveBeforeRollback(OverlayNode n)
    {
        // Uses the entry's last local path, or the name under the root if none is recorded.
        string folderPath = n.LocalPath ?? LocalPath("\\" + n.Name);
        string? saved = null;
        try
        {
            // A missing SaveUnsent delegate yields null and counts as a failed save.
            saved = SaveUnsent?.Invoke(n, folderPath, "Löschen zurückgenommen, der ursprüngliche Platz ist inzwischen belegt bzw. der Ordner fehlt");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Write(new LogEntry
            {
                Category = LogCategory.Backup, Severity = LogSeverity.Error, Operation = "Sicherung",
                Result = "Fehler", DriveLetter = Context.DriveLetter, DriveId = Context.DriveId,
                ItemId = n.RemoteId, LocalPath = folderPath, CorrelationId = n.CorrelationId,
                ErrorText = ex.Message,
                Message = "Die nicht hochgeladene Fassung konnte nicht in den Sicherungsordner kopiert werden; sie wird unter einem eigenen Namen wieder eingehängt."
            });
        }

        return saved is not null;
    }

    /// <summary>Hängt einen Eintrag unter einem freien Namen wieder ein (ohne sichtbaren Elternordner im Stamm).</summary>
    private void Reattach(OverlayNode n)
    {
        // Without a visible parent the entry is moved to the root.
        if (!ParentVisible(n.ParentKey))
        {
            n.ParentKey = _remote.RootItemId;
        }

        string ext = Path.GetExtension(n.Name);
        string @base = Path.GetFileNameWithoutExtension(n.Name);
        // Local time stamp in the form yyyy-MM-dd HH-mm; while the name is taken, a counter from 2
        // is added. Example: "Report.docx" becomes "Report (wiederhergestellt <stamp>).docx", then
        // "Report (wiederhergestellt <stamp> 2).docx".
        string suffix = DateTime.Now.ToString("yyyy-MM-dd HH-mm", System.Globalization.CultureInfo.InvariantCulture);
        string name = $"{@base} (wiederhergestellt {suffix}){ext}";
        for (int i = 2; NameTakenAs(n, name); i++)
        {
            name = $"{@base} (wiederhergestellt {suffix} {i}){ext}";
        }

        n.Name = name;
        n.Deleted = false;
        n.LastChangeUtc = DateTime.UtcNow;
        AddChild(n);
        Persist(n);
        _log.Write(new LogEntry
        {
            Category = LogCategory.Backup, Severity = LogSeverity.Warning, Operation = "Löschen zurücknehmen",
            Result = "Unter eigenem Namen wiederhergestellt",
            DriveLetter = Context.DriveLetter, DriveId = Context.DriveId, ItemId = n.RemoteId,
            LocalPath = n.LocalPath, CorrelationId = n.CorrelationId,
            Message = $"Der ursprüngliche Platz ist belegt; die nicht hochgeladene Fassung heißt jetzt „{name}“ und wird hochgeladen."
        });
    }

    /// <summary>Wäre der Name im Elternordner durch einen anderen Knoten belegt?</summary>
    private bool NameTakenAs(OverlayNode n, string name)
    {
        // Gives the node the candidate name so NameTaken can check it, and restores the old name
        // in finally.
        string old = n.Name;
        n.Name = name;
        try
        {
            return NameTaken(n);
        }
        finally
        {
            n.Name = old;
        }
    }

    /// <summary>Ist der Elternordner im Namensraum sichtbar?</summary>
    private bool ParentVisible(string key)
    {
        // Either root id counts as visible.
        if (key == _remote.RootItemId || key == Context.RootItemId)
            return true;
        // An overlay folder is visible unless it is a tombstone; otherwise the remote tree
        // decides.
        if (_nodes.TryGetValue(key, out var node))
            return !node.Deleted;
        return _remote.GetById(key) is not null;
    }

    /// <summary>Ist der Name in der Überlagerung oder auf der SharePoint-Seite durch einen anderen Knoten belegt?</summary>
    private bool NameTaken(OverlayNode n)
    {
        // Another overlay node with this name in the parent takes it.
        if (_children.TryGetValue(n.ParentKey, out var overlay) && overlay.TryGetValue(n.Name, out var other)
            && other != n)
            return true;
        // Ein Remote-Eintrag mit eigener Überlagerung belegt seinen Remote-Namen nicht mehr.
        var parentRemote = RemoteIdOfKey(n.ParentKey);
        if (parentRemote is not null)
        {
            var child = _remote.FindChild(parentRemote, n.Name);
            // A remote child with another id takes the name only if it has no overlay entry.
            if (child is not null && child.ItemId != n.RemoteId)
                return !_byRemote.ContainsKey(child.ItemId);
        }

        return false;
    }

    /// <summary>Ausgang von <see cref="FirstUploadDone"/>.</summary>
    public enum FirstUploadOutcome
    {
        /// <summary>
        /// First upload recorded on the node itself.
        /// </summary>
        Synced = 0,
        /// <summary>
        /// The upload was obsolete; the server object is kept as a tombstone to be deleted.
        /// </summary>
        Tombstone = 1,
        /// <summary>
        /// A node created during the upload took over the uploaded object.
        /// </summary>
        Adopted = 2,
        /// <summary>
        /// The object was already mapped to a node; only the remote tree was updated.
        /// </summary>
        AlreadyKnown = 3
    }
}
