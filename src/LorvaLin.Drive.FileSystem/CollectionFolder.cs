using System.Collections.Immutable;

using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
///     Ein Band, das erst bei der ersten Anfrage geladen wird.
/// </summary>
internal sealed class LazyScope
{
    private readonly Func<Task<ScopeLease>> _loader;
    private readonly object _sync = new();
    private Task<ScopeLease> _lease;
    private Task<LibraryScope> _scope;
    private bool _released;

    public LazyScope(Func<Task<ScopeLease>> loader) => _loader = loader;

    /// <summary>Der Halter, sobald die Ladung beendet ist, und sonst nichts.</summary>
    public ScopeLease Lease
    {
        get
        {
            var lease = _lease;
            return lease is { IsCompletedSuccessfully: true } ? lease.Result : null;
        }
    }

    /// <summary>Der Stand, wenn er schon da ist.</summary>
    public LibraryScope Loaded
    {
        get
        {
            var lease = Lease;
            return lease is { Released: false } ? lease.Scope : null;
        }
    }

    /// <summary>Der Stand; die erste Anfrage startet das Laden.</summary>
    public Task<LibraryScope> Get()
    {
        using var hold = Steps.Lock(_sync, LockHolder.ScopeLoad);
        if (_lease is null || _lease.IsFaulted || _lease.IsCanceled)
        {
            // Nach einem Abbruch wird neu geladen; einmal getane Arbeit ist kein Grund, sie für immer
            // unmöglich zu machen.
            _released = false;
            _lease = _loader();
            _scope = ScopeOf(_lease);
        }
        return _scope;
    }

    private async Task<LibraryScope> ScopeOf(Task<ScopeLease> lease)
    {
        var owned = await lease.ConfigureAwait(false);
        bool released;
        using (Steps.Lock(_sync, LockHolder.ScopeLoad)) released = _released;
        if (released) { owned.Dispose(); throw new ObjectDisposedException(nameof(LazyScope), "Der Ordner wurde entfernt."); }
        return owned.Scope;
    }

    /// <summary>Das Band wird abgegeben; ein noch laufendes Laden gibt es nach seinem Ende selbst ab.</summary>
    public void Release()
    {
        ScopeLease owned;
        using (Steps.Lock(_sync, LockHolder.ScopeLoad))
        {
            _released = true;
            var lease = _lease;
            owned = lease is { IsCompletedSuccessfully: true } ? lease.Result : null;
        }
        owned?.Dispose();
    }
}

/// <summary>
///     Ein Unterordner einer Sammlung mit eigenem, erst bei Bedarf geladenem Band.
/// </summary>
public sealed class CollectionSubFolder
{
    private readonly LazyScope _scope;

    /// <param name="folderName">Der Name unterhalb des Ordners, bereits bereinigt.</param>
    public CollectionSubFolder(string key, string title, string folderName, RemoteTarget target, DateTime createdUtc,
        Func<CollectionSubFolder, Task<ScopeLease>> loader, string idPrefix = "sub:")
    {
        Key = key;
        Title = title;
        FolderName = folderName;
        Target = target;
        CreatedUtc = createdUtc;
        IdPrefix = idPrefix;
        _scope = new LazyScope(() => loader(this));
    }
    /// <summary>Der Schlüssel des Unterordners.</summary>
    public string Key { get; }
    /// <summary>Der Anzeigename.</summary>
    public string Title { get; }
    /// <summary>Der Name des Ordners auf dem Laufwerk.</summary>
    public string FolderName { get; }

    /// <summary>Wo der Ordner in der Wolke liegt.</summary>
    public RemoteTarget Target { get; set; }

    /// <summary>Der Augenblick der Erschaffung.</summary>
    public DateTime CreatedUtc { get; }
    /// <summary>Das Präfix der Kennung in der Liste.</summary>
    private string IdPrefix { get; }
    public object Tag { get; set; }
    public bool RemovalPending { get; set; }

    /// <summary>Der Stand, wenn er schon da ist.</summary>
    public LibraryScope LoadedScope => _scope.Loaded;
    /// <summary>Der Stand; beim ersten Anrufen geht die Arbeit los, jeder nächste findet sie schon getan.</summary>
    public Task<LibraryScope> GetScopeAsync() => _scope.Get();

    /// <summary>Das Band wird abgegeben.</summary>
    public void Release() => _scope.Release();

    /// <summary>
    ///     Der Eintrag in der Liste.
    /// </summary>
    internal NodeInfo Node => new(IdPrefix + Key, FolderName, true, 0, null, CreatedUtc, CreatedUtc, null, null);
}

/// <summary>
///     Ein Ordner, den der Anbieter ausliefert. Sein Band wird erst geladen, wenn jemand hinsieht.
/// </summary>
public sealed class CollectionFolder
{
    private readonly LazyScope _scope;
    private ImmutableDictionary<string, CollectionSubFolder> _subFolders =
        ImmutableDictionary.Create<string, CollectionSubFolder>(StringComparer.OrdinalIgnoreCase);

    /// <param name="key">Der Schlüssel, über den der Manager den Ordner wiederfindet.</param>
    /// <param name="title">Der Anzeigename.</param>
    /// <param name="folderName">Der Ordnername auf dem Laufwerk.</param>
    /// <param name="createdUtc">Der Zeitpunkt der Erschaffung.</param>
    /// <param name="loader">Lädt das Band; er wird aufgerufen, sobald jemand hinsieht.</param>
    /// <param name="hasLibrary">Ob das Band ladefähig ist.</param>
    /// <param name="idPrefix">Das Präfix der Kennung in der Liste.</param>
    public CollectionFolder(string key, string title, string folderName, DateTime createdUtc,
        Func<CollectionFolder, Task<ScopeLease>> loader, bool hasLibrary = true, string idPrefix = "col:")
    {
        Key = key;
        Title = title;
        FolderName = folderName;
        CreatedUtc = createdUtc;
        HasLibrary = hasLibrary;
        IdPrefix = idPrefix;
        _scope = new LazyScope(() => loader(this));
    }

    /// <summary>Der Schlüssel, über den der Manager den Ordner wiederfindet.</summary>
    public string Key { get; }
    /// <summary>Der Anzeigename.</summary>
    public string Title { get; }
    public int MissingRuns { get; set; }
    public DateTime? RemovalMarkedUtc { get; set; }
    public bool RenamePending { get; set; }

    /// <summary>Der Ordnername auf dem Laufwerk.</summary>
    public string FolderName { get; }

    /// <summary>Der Augenblick der Erschaffung.</summary>
    public DateTime CreatedUtc { get; }
    /// <summary>Das Präfix der Kennung in der Liste.</summary>
    private string IdPrefix { get; }
    /// <summary>Ob es ein Band gibt.</summary>
    public bool HasLibrary { get; }
    /// <summary>Wo der Ordner in der Wolke liegt.</summary>
    public RemoteTarget Target { get; set; }
    public string ReadOnlyReason { get; set; }

    public string Origin { get; set; }
    public object Tag { get; set; }
    public bool RemovalPending { get; set; }

    /// <summary>Der Stand, wenn er schon da ist.</summary>
    public LibraryScope LoadedScope => _scope.Loaded;

    /// <summary>Die Unterordner.</summary>
    public IReadOnlyCollection<CollectionSubFolder> SubFolders => _subFolders.Values.ToList();
    /// <summary>Der Unterordner mit diesem Namen, sonst null.</summary>
    public CollectionSubFolder SubFolder(string folderName) => _subFolders.GetValueOrDefault(folderName);

    /// <summary>Ersetzt die Unterordner, nach Ordnernamen geschlüsselt.</summary>
    public void ReplaceSubFolders(IEnumerable<CollectionSubFolder> subFolders) =>
        _subFolders = subFolders.ToImmutableDictionary(s => s.FolderName, StringComparer.OrdinalIgnoreCase);
    /// <summary>Jedes gerade geladene Band, das eigene und das der Unterordner.</summary>
    public IEnumerable<LibraryScope> LoadedScopes =>
        new LibraryScope[] { LoadedScope }.Concat(_subFolders.Values.Select(s => s.LoadedScope)).OfType<LibraryScope>();

    /// <summary>Offene Handles über alle Bänder.</summary>
    public int OpenHandles => LoadedScopes.Sum(s => s.OpenHandles);
    /// <summary>Ausstehende Schübe über alle Bänder.</summary>
    public int PendingUploads => LoadedScopes.Sum(s => s.PendingUploads);

    /// <summary>Das Band; beim ersten Anrufen geht die Arbeit los.</summary>
    public Task<LibraryScope> GetScopeAsync() => _scope.Get();

    /// <summary>Der Ordner wird geräumt: das eigene Band und die der Unterordner werden abgegeben.</summary>
    public void ReleaseAll()
    {
        _scope.Release();
        foreach (var sub in _subFolders.Values) sub.Release();
    }

    /// <summary>
    ///     Der Eintrag in der Liste.
    /// </summary>
    internal NodeInfo Node => new(IdPrefix + Key, FolderName, true, 0, null,
        CreatedUtc, CreatedUtc, null, null);
}
