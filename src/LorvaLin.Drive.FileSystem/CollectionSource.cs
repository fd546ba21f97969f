using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.FileSystem;

/// <summary>A planned top level folder: what exists, in what order, to what target.</summary>
public sealed class PlannedFolder
{
    /// <summary>Memberships have no key yet (name/text based), libraries a stable id.</summary>
    public required string Key { get; init; }
    /// <summary>
    /// Required like Key, so an object initializer that leaves either one out does not compile.
    /// </summary>
    public required string Title { get; init; }
    /// <summary>null = read only by policy (not yours): reason in ReadOnlyReason.</summary>
    public RemoteTarget? Target { get; init; }
    /// <summary>
    /// Both this and Target are init-only, so a folder's writability and its stated reason are
    /// fixed once the plan is built. Nothing here checks that the two agree.
    /// </summary>
    public string? ReadOnlyReason { get; init; }
    /// <summary>Where the folder comes from, e.g. the site name.</summary>
    public string? Origin { get; init; }
    /// <summary>The document library behind it (set at load).</summary>
    public object? Tag { get; init; }
    /// <summary>
    /// Folder-only sub folders, known cheap (a list's entry fields): usable
    /// without a second namespace call. Null = unknown (libraries), resolved on demand.
    /// </summary>
    public IReadOnlyList<PlannedSubFolder>? SubFolders { get; init; }
    /// <summary>
    /// List source: entry keys from older plans that must be kept as
    /// hidden-but-registered links once this plan has shown them.
    /// </summary>
    public IReadOnlyCollection<string> KeepSubKeys { get; init; } = Array.Empty<string>();
}

/// <summary>
/// A folder-only sub folder: its own mount, with its own change window,
/// access mode and timeouts - independent of the parent's list.
/// </summary>
public sealed record PlannedSubFolder(string Key, string Title, string FolderName, RemoteTarget Target, object? Tag = null);

/// <summary>
/// What one plan pass found, and what the decorated status must say afterwards.
/// </summary>
public sealed class CollectionPlan
{
    /// <summary>One entry per shown folder: origin and optional library state (null = not loaded).</summary>
    public List<PlannedFolder> Shown { get; } = [];
    /// <summary>
    /// What a collection discovery has had to say about itself (the typed
    /// state). Libraries never set this.
    /// </summary>
    public object? State { get; set; }
    /// <summary>
    /// Everything the planner was able to look at, attached to the list.
    /// </summary>
    public int Found { get; set; }
    /// <summary>
    /// Current keys: names withheld for the duration of these keys keep
    /// their belonging through an outage instead of making a second mount.
    /// </summary>
    public HashSet<string> KeepKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Current shown names withheld for the duration of this outage (owned
    /// by another mounted drive).
    /// </summary>
    public Dictionary<string, string> Withheld { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Result of applying a plan: what the scheduler needs to know - the live
/// folder set and the keys to cool (removed ones, and active ones withdrawn
/// during an outage).
/// </summary>
public sealed class CollectionApplyResult
{
    /// <summary>What the drive shows now - what the scheduler keeps in its book.</summary>
    public Dictionary<string, CollectionFolder> Folders { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Individual results for Log.Info, even when an outage withholds some of them.</summary>
    public List<string> Added { get; } = [];
    /// <summary>
    /// A plain list like Added, so it keeps order and duplicates, unlike the case-insensitive
    /// Folders dictionary.
    /// </summary>
    public List<string> Removed { get; } = [];
    /// <summary>Shown, but Not Ready: the change didn't take effect.</summary>
    public List<string> Deferred { get; } = [];
}

/// <summary>
/// What differs per source in wording, technical role and logging - everything the
/// shared session machinery needs but which library and list phrase differently.
/// </summary>
public sealed record CollectionTexts
{
    /// <summary>
    /// A public const, so other assemblies embed this text when they compile and see a changed
    /// wording only after they are rebuilt. It is the default of ProtectedRootText.
    /// </summary>
    public const string DefaultProtectedRootText = "Die oberste Ebene dieses Laufwerks ist schreibgeschützt: Ordner der ersten Ebene lassen sich nicht anlegen, umbenennen oder löschen.";
    /// <summary>
    /// Default of ProtectedSubText. A source can override either text per instance with an init
    /// value, and a with copy keeps whatever was set.
    /// </summary>
    public const string DefaultProtectedSubText = "Unterordner mit eigener Bibliothek sind Einhängepunkte: Sie lassen sich nicht anlegen, umbenennen, verschieben oder löschen.";

    /// <summary>Title word for the drive (and separator prefix), e.g. "Sammlung" or "Liste".</summary>
    public required string Kind { get; init; }
    /// <summary>Noun for what the drive shows, e.g. "Mitgliedschaften" or "Einträge".</summary>
    public required string DriveNoun { get; init; }
    /// <summary>What the banner says while the drive is blocked, e.g. "Sammlung wird geladen - ...".</summary>
    public required string StatusUrl { get; init; }
    /// <summary>
    /// Required with no default, so every source must name its own log category. As a record member
    /// it also takes part in the value equality of two text sets.
    /// </summary>
    public required LogCategory Category { get; init; }
    /// <summary>Operation name in the first Connecting line, e.g. "Sammlung laden" / "Liste laden".</summary>
    public required string StartedOperation { get; init; }
    /// <summary>Text for an AccessDenied plan failure.</summary>
    public required string AccessDeniedText { get; init; }
    /// <summary>Operation name in the refresh Connecting line, e.g. "Sammlung aktualisieren".</summary>
    public required string RefreshOperation { get; init; }
    /// <summary>Error text when a refresh throws, e.g. "Sammlung konnte nicht aktualisiert werden: unbekannt".</summary>
    public required string RefreshFailedText { get; init; }
    /// <summary>Closing words for removed keys, e.g. "aus der Sammlung entfernt".</summary>
    public required string RemovedReasons { get; init; }
    /// <summary>Dative noun for shown names that belong to one another, e.g. "Mitgliedschaft" / "Liste".</summary>
    public required string FolderNounDative { get; init; }
    /// <summary>CollectionLetterConflict / ListLetterConflict event ids.</summary>
    public required int LetterConflictEventId { get; init; }
    /// <summary>CollectionFailed / ListFailed event ids.</summary>
    public required int FailedEventId { get; init; }
    /// <summary>Text for the root-date protected access mode (shown when that mode is active).</summary>
    public string ProtectedRootText { get; init; } = DefaultProtectedRootText;
    /// <summary>Text for the sub-date protected access mode (shown when that mode is active).</summary>
    public string ProtectedSubText { get; init; } = DefaultProtectedSubText;
}

/// <summary>
/// One row of a collection's source overview for the management window: what
/// the source shows (or shows as withheld with a reason).
/// </summary>
public sealed record CollectionEntryOverview(
    string Name, string Kind, string Key, string Origin, string? FolderName,
    TeamEntryState State, string? Reason, bool IsChild = false);
