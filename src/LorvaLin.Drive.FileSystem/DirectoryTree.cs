/*
 * Keeps an in-memory tree of remote items, stored once by item id and again in per-parent child
 * maps keyed by name. Apply is the only writer: it folds delta items into both maps under the
 * write lock and can report each visible add, remove, rename or content change as a mount-relative
 * path. Every reader takes the read lock and returns NodeInfo snapshots, never live nodes. Paths
 * resolve downward from RootItemId through the child maps, and PathOf walks upward to rebuild
 * them.
 */
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.FileSystem;

/// <summary>Snapshot eines Eintrags für die View (ohne interne Objektbindung).</summary>
public sealed record NodeInfo(
    string ItemId,
    string Name,
    bool IsFolder,
    long Size,
    string? ETag,
    DateTime CreatedUtc,
    DateTime ModifiedUtc,
    string? ParentId = null,
    string? CTag = null);

/// <summary>Eine relevante Änderung im Mount.</summary>
public sealed record TreeChange(TreeChangeKind Kind, string Path, bool IsFolder);

/// <summary>
/// Aufgelöster Verzeichnisbaum; baut sich aus den übernommenen Deltas auf und führt die
/// Kindlisten je Ordner.
/// </summary>
public sealed class DirectoryTree
{
    /// <summary>
    /// NoRecursion means no public member may call another while holding the lock; the private
    /// helpers below assume the caller already holds it.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new(LockRecursionPolicy.NoRecursion);
    private readonly Dictionary<string, Node> _nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// The inner maps come from Attach with OrdinalIgnoreCase, so "Doc.txt" and "doc.txt" under one
    /// parent share a single slot.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Node>> _children = new(StringComparer.Ordinal);

    public DirectoryTree(string rootItemId) => RootItemId = rootItemId;

    public string RootItemId { get; }

    public int Count
    {
        // Also counts nodes that are not reachable from the root.
        get { _lock.EnterReadLock(); try { return _nodes.Count; } finally { _lock.ExitReadLock(); } }
    }

    /// <summary>
    /// Übernimmt einen Deltastapel in Reihenfolge und liefert die relevanten Änderungen.
    /// </summary>
    public List<TreeChange> Apply(IEnumerable<RemoteItem> items, bool collectChanges)
    {
        // Stays empty when collectChanges is false.
        var changes = new List<TreeChange>();
        _lock.EnterWriteLock();
        try
        {
            foreach (var item in items)
            {
                _nodes.TryGetValue(item.ItemId, out var node);
                // Taken before any mutation so a move reports its old location; null when the node
                // was already unreachable, which suppresses its Removed entry.
                var beforePath = collectChanges && node is not null ? PathOf(node) : null;

                if (item.Deleted)
                {
                    if (node is not null)
                    {
                        // Detach runs first, while the old parent and name still locate the slot;
                        // RemoveRecursive then drops the whole subtree, but only this node gets a
                        // change entry.
                        Detach(node);
                        RemoveRecursive(node);
                        if (beforePath is not null)
                            changes.Add(new TreeChange(TreeChangeKind.Removed, beforePath, node.IsFolder));
                    }
                    continue;
                }

                // A child may arrive before its parent: Attach still files it under the parent id,
                // and PathOf returns null, so no Added entry is produced for it.
                if (node is null)
                {
                    node = new Node
                    {
                        ItemId = item.ItemId, ParentId = item.ParentId, Name = item.Name, IsFolder = item.IsFolder,
                        Size = item.Size, ETag = item.ETag, CTag = item.CTag, CreatedUtc = item.CreatedUtc, ModifiedUtc = item.ModifiedUtc
                    };
                    _nodes[node.ItemId] = node;
                    Attach(node);
                    if (collectChanges)
                    {
                        var afterPath = PathOf(node);
                        // The root resolves to "\" and is never reported.
                        if (afterPath is not null && node.ItemId != RootItemId)
                            changes.Add(new TreeChange(TreeChangeKind.Added, afterPath, node.IsFolder));
                    }
                    continue;
                }

                // Umbenennung oder Verschieben statt Neuanlage: die Item-id bleibt, der Pfad ist ein anderer.
                var moved = node.ParentId != item.ParentId || !string.Equals(node.Name, item.Name, StringComparison.Ordinal);
                // Compared before the fields are overwritten; folders never count as content
                // changes.
                var contentChanged = !node.IsFolder && (node.ETag != item.ETag || node.Size != item.Size);

                // Detaching before ParentId and Name change is required, otherwise the old slot
                // would keep pointing at this node.
                if (moved) Detach(node);
                node.ParentId = item.ParentId;
                node.Name = item.Name;
                node.IsFolder = item.IsFolder;
                node.Size = item.Size;
                node.ETag = item.ETag;
                node.CTag = item.CTag;
                node.CreatedUtc = item.CreatedUtc;
                node.ModifiedUtc = item.ModifiedUtc;
                if (moved) Attach(node);

                if (collectChanges && node.ItemId != RootItemId)
                {
                    var afterPath = PathOf(node);
                    if (moved)
                    {
                        // A rename or move becomes a Removed/Added pair; moving out of the
                        // reachable tree yields only Removed, and descendants of a moved folder
                        // get no entries.
                        if (beforePath is not null) changes.Add(new TreeChange(TreeChangeKind.Removed, beforePath, node.IsFolder));
                        if (afterPath is not null) changes.Add(new TreeChange(TreeChangeKind.Added, afterPath, node.IsFolder));
                    }
                    else if (contentChanged && afterPath is not null)
                    {
                        changes.Add(new TreeChange(TreeChangeKind.Modified, afterPath, false));
                    }
                }
            }
        }
        finally { _lock.ExitWriteLock(); }
        return changes;
    }

    /// <summary>Löst einen Pfad (relativ zum Mount, <c>\</c> als Trenner) in einen Eintrag auf.</summary>
    public NodeInfo? Find(string path)
    {
        _lock.EnterReadLock();
        // An empty path or "\" resolves to the root itself.
        try { return FindNode(path)?.Snapshot(); }
        finally { _lock.ExitReadLock(); }
    }

    /// <summary>Alle direkten Kinder eines Ordners oder <c>null</c>, wenn der Pfad keiner ist.</summary>
    public List<NodeInfo>? List(string directoryPath)
    {
        _lock.EnterReadLock();
        try
        {
            var node = FindNode(directoryPath);
            // A file path gives null, while a folder without a child map gives an empty list.
            if (node is null || !node.IsFolder) return null;
            return _children.TryGetValue(node.ItemId, out var kids)
                ? kids.Values.Select(n => n.Snapshot()).ToList()
                : [];
        }
        finally { _lock.ExitReadLock(); }
    }

    /// <summary>Kinder per item-id.</summary>
    public List<NodeInfo> ChildrenOf(string folderId)
    {
        _lock.EnterReadLock();
        try
        {
            return _children.TryGetValue(folderId, out var kids)
                ? kids.Values.Select(n => n.Snapshot()).ToList()
                : [];
        }
        finally { _lock.ExitReadLock(); }
    }

    public NodeInfo? FindChild(string folderId, string name)
    {
        _lock.EnterReadLock();
        try
        {
            // The name lookup is case-insensitive because of the inner map comparer.
            return _children.TryGetValue(folderId, out var kids) && kids.TryGetValue(name, out var node) ? node.Snapshot() : null;
        }
        finally { _lock.ExitReadLock(); }
    }

    /// <summary>
    /// Hängt der Eintrag noch unter der Wurzel?
    /// </summary>
    public bool IsReachable(string itemId)
    {
        _lock.EnterReadLock();
        // Reachable means PathOf succeeds, so the root counts as reachable as long as it is
        // stored.
        try { return _nodes.TryGetValue(itemId, out var node) && PathOf(node) is not null; }
        finally { _lock.ExitReadLock(); }
    }

    public NodeInfo? GetById(string itemId)
    {
        _lock.EnterReadLock();
        try { return _nodes.TryGetValue(itemId, out var node) ? node.Snapshot() : null; }
        finally { _lock.ExitReadLock(); }
    }

    /// <summary>
    /// Alle bekannten Einträge als <see cref="RemoteItem"/>.
    /// </summary>
    public List<RemoteItem> Export()
    {
        _lock.EnterReadLock();
        try
        {
            return _nodes.Values.Select(n => new RemoteItem
            {
                ItemId = n.ItemId, ParentId = n.ParentId, Name = n.Name, IsFolder = n.IsFolder, Size = n.Size,
                ETag = n.ETag, CTag = n.CTag, CreatedUtc = n.CreatedUtc, ModifiedUtc = n.ModifiedUtc
            }).ToList();
        }
        finally { _lock.ExitReadLock(); }
    }

    public void Clear()
    {
        _lock.EnterWriteLock();
        // RootItemId is kept; every path lookup fails until the root item is applied again.
        try { _nodes.Clear(); _children.Clear(); }
        finally { _lock.ExitWriteLock(); }
    }

    private sealed class Node
    {
        /// <summary>
        /// Fields are mutable because Apply updates nodes in place, which keeps the references in
        /// _children valid.
        /// </summary>
        public required string ItemId;
        public string? ParentId;
        public required string Name;
        public bool IsFolder;
        public long Size;
        public string? ETag;
        public string? CTag;
        public DateTime CreatedUtc;
        public DateTime ModifiedUtc;

        // Ein Ordner meldet die Größe 0.
        public NodeInfo Snapshot() => new(ItemId, Name, IsFolder, IsFolder ? 0 : Size, ETag, CreatedUtc, ModifiedUtc, ParentId, CTag);
    }

    private Node? FindNode(string path)
    {
        // Without a stored root node no path resolves, not even the empty one.
        if (!_nodes.TryGetValue(RootItemId, out var current)) return null;
        // Example: "\Docs\a.txt" splits into "Docs" and "a.txt"; empty segments from leading or
        // doubled separators are dropped.
        foreach (var component in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            // Descending through a file, or through a folder that has no child map, fails.
            if (!current.IsFolder || !_children.TryGetValue(current.ItemId, out var kids) || !kids.TryGetValue(component, out var next))
                return null;
            current = next;
        }
        return current;
    }

    /// <summary>Pfad über den gespiegelten Eltern-Graphen; <c>null</c>, wenn ein Vorfahre fehlt
    /// oder ein Eltern-Eintrag den Kindern unter dem aktuellen Namen nicht entspricht.</summary>
    private string? PathOf(Node node)
    {
        // Example: a.txt under Docs under the root collects ["a.txt", "Docs"], which reverses to
        // "\Docs\a.txt"; the root alone gives "\".
        var parts = new List<string>();
        var current = node;
        // Tiefenbegrenzung gegen zyklische Graphen.
        for (var depth = 0; depth < 512; depth++)
        {
            if (current.ItemId == RootItemId)
            {
                parts.Reverse();
                return "\\" + string.Join('\\', parts);
            }
            parts.Add(current.Name);
            if (current.ParentId is null || !_nodes.TryGetValue(current.ParentId, out var parent)) return null;
            // The slot must hold this exact node; a node displaced by a case-insensitive name
            // clash, or one whose parent's map is gone, counts as unreachable.
            if (!_children.TryGetValue(parent.ItemId, out var kids) || !kids.TryGetValue(current.Name, out var listed) || !ReferenceEquals(listed, current)) return null;
            current = parent;
        }
        // Chains deeper than 512 are treated like cycles and count as unreachable.
        return null;
    }

    private void Attach(Node node)
    {
        // A node without a parent id sits in no child map and is reachable only if it is the root.
        if (node.ParentId is null) return;
        if (!_children.TryGetValue(node.ParentId, out var kids))
            _children[node.ParentId] = kids = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
        // Overwrites any node already filed under the same name; that node stays in _nodes but
        // becomes unreachable.
        kids[node.Name] = node;
    }

    private void Detach(Node node)
    {
        // Removes the slot only if it still holds this node, so detaching a displaced node leaves
        // its replacement in place.
        if (node.ParentId is not null && _children.TryGetValue(node.ParentId, out var kids)
            && kids.TryGetValue(node.Name, out var listed) && ReferenceEquals(listed, node))
            kids.Remove(node.Name);
    }

    private void RemoveRecursive(Node node)
    {
        _nodes.Remove(node.ItemId);
        // Removing the folder's own child map first means the recursion never revisits it;
        // recursion depth equals subtree depth.
        if (_children.Remove(node.ItemId, out var kids))
            foreach (var child in kids.Values.ToList())
                RemoveRecursive(child);
    }
}
