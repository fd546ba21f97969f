namespace LorvaLin.Drive.Core.Storage;

/// <summary>How the profile is being held.</summary>
public enum ProfileKind
{
    Normal,
    Roaming,
    Temporary,
    Mandatory,
    DiscardedAtLogoff,
}

/// <summary>Which lifecycle the store is running under and why.</summary>
public enum StorageMode
{
    Profile,
    HostBecauseNetwork,
    HostBecauseNotPersistent,
    Legacy,
    Portable,
    InMemory,
}

/// <summary>Every place the store has to know something about its environment
/// goes through here.</summary>
public interface IStorageProbe
{
    string LocalAppData { get; }
    string UserProfile { get; }
    string MachineName { get; }

    bool IsNetworkPath(string path);
    long? FreeBytes(string path);
    long? TotalBytes(string path);

    bool FsLogixEnabled();
    bool ProfileInContainer();
    string RedirectionsXml();
    ProfileKind ProfileKind();

    /// <summary>Whether the directory can be written.</summary>
    bool CanWrite(string directory);

    /// <summary>Whether the directory is only hydrated on demand (cloud placeholder without local bytes).</summary>
    bool IsDemandHydrated(string path);
}
