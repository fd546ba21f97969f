namespace LorvaLin.Drive.Core.Storage;

/// <summary>
/// Wo Journal, Zwischenpuffer und ungesendete Inhalte liegen: im Profil (%LOCALAPPDATA%\LorvaLin.Drive),
/// wenn es lokal und beständig ist, sonst auf dem Host unter Cache-Stammverzeichnis\{SID}.
/// </summary>
public sealed record StorageLayout
{
    public StorageMode Mode { get; init; }

    /// <summary>Cache-Stammverzeichnis\{SID} auf dem Host.</summary>
    public required string HostRoot { get; init; }

    /// <summary>Ort von Journal und ungesendeten Inhalten.</summary>
    public required string ProfileRoot { get; init; }

    public required string JournalDatabase { get; init; }
    public required string CacheDatabase { get; init; }
    public required string ReadCacheDirectory { get; init; }

    /// <summary>Ungesendete Inhalte am Ort des Journals.</summary>
    public required string WriteRoot { get; init; }

    /// <summary>Ungesendete Inhalte auf dem Host (Überlauf, Export verwaister Inhalte).</summary>
    public required string HostUnsentDirectory { get; init; }

    /// <summary>Journal bis 0.6.x: Cache-Stammverzeichnis\{SID}\journal.db.</summary>
    public required string LegacyJournal { get; init; }

    /// <summary>Ausweichort auf dem Host, wenn das Journal im Profil liegt.</summary>
    public StorageLayout? Shadow { get; init; }

    /// <summary>Grund für <see cref="StorageMode.Legacy"/>.</summary>
    public string? Note { get; init; }

    /// <summary>%LOCALAPPDATA%\LorvaLin.Drive.</summary>
    public static string ProfileDataDirectory(string localAppData) => Path.Combine(localAppData, "LorvaLin.Drive");

    public static StorageLayout For(UserPaths paths, StorageReport report)
    {
        StorageMode mode = report.ProfileOnNetwork ? StorageMode.HostBecauseNetwork
            : !report.ProfilePersistent ? StorageMode.HostBecauseNotPersistent
            : StorageMode.Profile;
        StorageLayout host = At(paths, paths.UserRoot, mode);
        return mode == StorageMode.Profile
            ? At(paths, ProfileDataDirectory(report.LocalAppData), mode) with { Shadow = host }
            : host;
    }

    /// <summary>Alter Bestand am bisherigen Ort: Journal und Zwischenpuffer in einer Datei.</summary>
    public static StorageLayout Legacy(UserPaths paths, string note) =>
        At(paths, paths.UserRoot, StorageMode.Legacy) with { CacheDatabase = paths.JournalDatabase, Note = note };

    private static StorageLayout At(UserPaths paths, string root, StorageMode mode) => new()
    {
        Mode = mode,
        HostRoot = paths.UserRoot,
        ProfileRoot = root,
        JournalDatabase = Path.Combine(root, "journal.db"),
        CacheDatabase = Path.Combine(root, "cache.db"),
        ReadCacheDirectory = paths.CacheDirectory,
        WriteRoot = Path.Combine(root, "ungesendet"),
        HostUnsentDirectory = Path.Combine(paths.UserRoot, "ungesendet"),
        LegacyJournal = paths.JournalDatabase,
    };
}
