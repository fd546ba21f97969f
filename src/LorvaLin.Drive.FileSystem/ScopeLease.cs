using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.FileSystem;

public sealed partial class MountServices
{
    private ScopeRegistry? _scopes;

    /// <summary>Die eingehängten Bibliotheken dieser Sitzung, gemeinsam für alle Laufwerke.</summary>
    public ScopeRegistry Scopes => _scopes ??= new ScopeRegistry(this);
}

/// <summary>
/// Die eingehängten Bibliotheken: Dasselbe Ziel unter mehreren Buchstaben teilt sich eine
/// <see cref="LibraryScope"/> (ein Verzeichnisspiegel, ein Namensraum); jede Ansicht hält sie über
/// einen <see cref="ScopeLease"/>. Gibt die letzte Ansicht sie ab, wird die Bibliothek ausgehängt.
/// </summary>
public sealed class ScopeRegistry
{
    private readonly MountServices _services;
    private readonly object _sync = new();
    private readonly Dictionary<string, LibraryScope> _scopes = new(StringComparer.Ordinal);

    internal ScopeRegistry(MountServices services) => _services = services;

    /// <summary>Eine Ansicht auf die Bibliothek des Ziels; legt sie beim ersten Mal an.</summary>
    /// <param name="isSelf">Das eigene OneDrive: wird bei Bedarf je Ordner geladen.</param>
    /// <exception cref="Write.ScopeInUseException">Das Ziel ist unter einem anderen Präfix eingehängt.</exception>
    public ScopeLease Acquire(RemoteTarget target, string letter, string label, string targetUrl, string localPrefix,
        bool isSelf = false)
    {
        lock (_sync)
        {
            var key = DirectoryStore.ScopeKey(target);
            if (!_scopes.TryGetValue(key, out var scope))
            {
                scope = new LibraryScope(target, letter, label, targetUrl, localPrefix, _services, onDemand: isSelf);
                _scopes[key] = scope;
            }
            var lease = new ScopeLease(this, scope, letter, localPrefix);
            scope.AddView(lease);
            return lease;
        }
    }

    internal void Release(ScopeLease lease)
    {
        lock (_sync)
        {
            lease.Scope.RemoveView(lease);
            if (lease.Scope.Views.Count > 0) return;
            if (_scopes.TryGetValue(lease.Scope.ScopeKey, out var current) && ReferenceEquals(current, lease.Scope))
                _scopes.Remove(lease.Scope.ScopeKey);
            // Unter der Sperre: sonst meldete ein verspätetes Aushängen ein inzwischen neu eingehängtes Ziel ab.
            lease.Scope.Detach();
        }
    }
}

/// <summary>Eine Ansicht eines Laufwerks auf eine geteilte Bibliothek; Dispose gibt sie ab.</summary>
public sealed class ScopeLease : IDisposable
{
    private readonly ScopeRegistry _registry;
    private int _released;

    internal ScopeLease(ScopeRegistry registry, LibraryScope scope, string letter, string localPrefix)
    {
        _registry = registry;
        Scope = scope;
        Letter = letter;
        LocalPrefix = localPrefix;
    }

    public LibraryScope Scope { get; }
    public string Letter { get; }
    /// <summary>Wo die Ansicht die Bibliothek zeigt, z. B. <c>T:\Team</c>.</summary>
    public string LocalPrefix { get; }

    /// <summary>Empfänger der Baumänderungen dieser Ansicht.</summary>
    public Action<IReadOnlyCollection<TreeChange>>? Notifier { get; set; }

    public bool Released => Volatile.Read(ref _released) != 0;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0) _registry.Release(this);
    }
}
