using System.Collections.Immutable;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Mehr-Bibliothek-Modell + Routing: gemeinsame Hülle mit Ordnern der ersten Ebene.
/// Ein Ordner der ersten Ebene hat entweder eine eigene Bibliothek, oder er trägt eingehängte Unterordner mit je eigener Bibliothek.
/// Der Metadatenspiegel wird als Ganzes ersetzt.
/// </summary>
public sealed class CollectionLayout : IMountLayout
{
    private readonly NodeInfo _root;

    /// <summary>Aktueller Metadatenspiegel — wird bei <see cref="Replace"/> als Ganzes getauscht.</summary>
    private ImmutableDictionary<string, CollectionFolder> _folders;

    public CollectionLayout(string rootId = "collection-root")
    {
        _root = new NodeInfo(rootId, "", true, 0L, null, DateTime.UtcNow, DateTime.UtcNow, null, null);
        _folders = ImmutableDictionary.Create<string, CollectionFolder>(StringComparer.OrdinalIgnoreCase);
        ProtectedRootText = "Die oberste Ebene dieses Laufwerks ist schreibgeschützt: Ordner der ersten Ebene lassen sich nicht anlegen, umbenennen oder löschen.";
        ProtectedSubText = "Unterordner mit eigener Bibliothek sind Einhängepunkte: Sie lassen sich nicht anlegen, umbenennen, verschieben oder löschen.";
    }

    /// <summary>
    /// Returns a copy, so a later Replace does not change a list already handed out.
    /// </summary>
    public IReadOnlyCollection<CollectionFolder> Folders => _folders.Values.ToList();

    /// <summary>Text für den Ablehnungsdialog bei der geschützten obersten Ebene.</summary>
    public string ProtectedRootText { get; set; }

    /// <summary>Text für den Ablehnungsdialog bei geschützten Unterordnern.</summary>
    public string ProtectedSubText { get; set; }

    /// <summary>Metadatenspiegel tauschen (nach Bootstrap; Datenbank bleibt Quelle der Wahrheit).</summary>
    public void Replace(IEnumerable<CollectionFolder> folders)
    {
        // The new mirror is built fully before the swap, so readers see either the old or the new
        // set. Names that collide case-insensitively throw here and leave the old mirror in place.
        _folders = folders.ToImmutableDictionary(f => f.FolderName, StringComparer.OrdinalIgnoreCase);
    }

    public CollectionFolder? Get(string folderName)
    {
        return _folders.GetValueOrDefault(folderName);
    }

    /// <summary>Virtueller Knoten für Ordnerpfade (z.B. "\neu\sub") oder null.</summary>
    public NodeInfo? FindVirtual(string path)
    {
        if (path == "\\") return _root;
        var (folder, sub, rest) = Split(path);
        if (!_folders.TryGetValue(folder, out var f)) return null;
        if (sub.Length == 0) return f.Node;
        // Only the mount point itself is virtual. Paths below it belong to the mounted library.
        if (rest.Length == 0 && f.SubFolder(sub) is { } anchor)
            return anchor.Node;
        return null;
    }

    /// <summary>Unterelemente des virtuellen Ordners (Wurzel bzw. Ordner der ersten Ebene ohne eigene Bibliothek) oder null.</summary>
    public IReadOnlyList<NodeInfo>? ListVirtual(string path)
    {
        if (path == "\\") return _folders.Values.Select(f => f.Node).ToList();
        var (folder, sub, _) = Split(path);
        // Folders with their own library are listed by that library. Their mount points come from
        // MountPoints.
        if (sub.Length != 0 || !_folders.TryGetValue(folder, out var f) || f.HasLibrary) return null;
        return f.SubFolders.Select(s => s.Node).ToList();
    }

    /// <summary>Einhängepunkte (Unterordner) eines Ordners der ersten Ebene mit eigener Bibliothek.</summary>
    public IReadOnlyList<NodeInfo> MountPoints(string path)
    {
        var (folder, sub, _) = Split(path);
        if (path == "\\" || sub.Length != 0 || !_folders.TryGetValue(folder, out var f) || !f.HasLibrary)
            return new List<NodeInfo>();
        return f.SubFolders.Select(s => s.Node).ToList();
    }

    /// <summary>Route eines Pfads in Mount-Bibliothek+Anteilspfad; null für ordnerlose Routen.</summary>
    public MountRoute? Route(string path)
    {
        if (path == "\\") return null;
        var (folderName, subName, rest) = Split(path);
        if (!_folders.TryGetValue(folderName, out var folder)) return null;
        // A second segment that is not a mount point falls through to the folder's own library.
        // With no mount "docs", "\neu\docs\a.txt" routes to neu's library as "\docs\a.txt".
        if (subName.Length > 0)
        {
            var sub = folder.SubFolder(subName);
            // The third argument is the mount prefix, e.g. "\neu\sub".
            if (sub != null) return new MountRoute(sub.GetScopeAsync(), rest.Length == 0 ? "\\" : rest, "\\" + folder.FolderName + "\\" + sub.FolderName);
        }
        if (!folder.HasLibrary) return null;
        var innerPath = subName.Length == 0 ? "\\" : "\\" + subName + rest;
        return new MountRoute(folder.GetScopeAsync(), innerPath, "\\" + folder.FolderName);
    }

    /// <summary>Geschützte Metadatenpfade: Wurzel, die erste Ebene und die eingehängten Unterordner.</summary>
    public bool IsProtected(string path)
    {
        if (path == "\\") return true;
        var (folder, sub, rest) = Split(path);
        // Every single-segment path is protected, whether or not that folder exists.
        if (sub.Length == 0) return true;
        return rest.Length == 0 && _folders.TryGetValue(folder, out var f) && f.SubFolder(sub) != null;
    }

    /// <summary>Geladene Bibliotheks-Scopes unterhalb eines geschützten Pfads.</summary>
    public IReadOnlyList<LibraryScope> ScopesBelow(string path)
    {
        if (path == "\\") return [.. _folders.Values.SelectMany(f => f.LoadedScopes)];
        if (!IsProtected(path)) return [];
        var (folder, sub, _) = Split(path);
        if (!_folders.TryGetValue(folder, out var f)) return [];
        if (sub.Length == 0) return [.. f.LoadedScopes];
        return f.SubFolder(sub)?.LoadedScope is { } scope ? [scope] : [];
    }

    /// <summary>Schreibschutz-Grund des zugehörigen Ordners der ersten Ebene, sonst null.</summary>
    public string? ReadOnlyReason(string path)
    {
        if (path == "\\") return null;
        // Paths at any depth inherit the reason of their first-level folder.
        var folder = Split(path).folder;
        return _folders.TryGetValue(folder, out var f) ? f.ReadOnlyReason : null;
    }

    /// <summary>"\neu\sub\rest" → ("neu", "sub", "\rest") — Wurzel: ("", "", "").</summary>
    private static (string folder, string sub, string rest) Split(string path)
    {
        // Any number of leading backslashes is treated as one.
        var t = path.TrimStart('\\');
        var i = t.IndexOf('\\');
        if (i < 0) return (t, "", "");
        var firstLevel = t[..i];
        var rest = t[(i + 1)..];
        var j = rest.IndexOf('\\');
        // rest keeps its leading backslash so it can be appended unchanged: "\neu\sub\a\b.txt"
        // gives ("neu", "sub", "\a\b.txt").
        return j < 0 ? (firstLevel, rest, "") : (firstLevel, rest[..j], rest[j..]);
    }
}
