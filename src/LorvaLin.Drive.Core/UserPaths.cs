/*
 * Derives one user's storage paths from a cache root, an optional backup root and the account SID.
 * Environment variables in both roots are expanded and the SID is appended, so each account gets
 * its own folder holding the cache directory, journal.db and log.db. CurrentSid reads the SID of
 * the running process's Windows identity.
 */
namespace LorvaLin.Drive.Core;

/// <summary>Benutzer-Kennung und getrennte Pfade.</summary>
public sealed class UserPaths
{
    public UserPaths(string cacheRoot, string backupRoot, string sid)
    {
        Sid = sid;
        UserRoot = Path.Combine(Environment.ExpandEnvironmentVariables(cacheRoot), sid);
        CacheDirectory = Path.Combine(UserRoot, "cache");
        JournalDatabase = Path.Combine(UserRoot, "journal.db");
        LogDatabase = Path.Combine(UserRoot, "log.db");
        // A blank or whitespace backup root puts backups under the user folder. For example, the
        // roots C:\Cache and empty with SID S-1-5-21-1 give C:\Cache\S-1-5-21-1\Sicherung.
        BackupDirectory = string.IsNullOrWhiteSpace(backupRoot)
            ? Path.Combine(UserRoot, "Sicherung")
            : Path.Combine(Environment.ExpandEnvironmentVariables(backupRoot), sid);
    }

    public string Sid { get; }

    /// <summary>Cache-Wurzel\{SID} — je Benutzerkonto getrennt.</summary>
    public string UserRoot { get; }
    public string CacheDirectory { get; }
    public string JournalDatabase { get; }
    public string LogDatabase { get; }

    /// <summary>Lokale Sicherungskopien: Sicherungs-Wurzel\{SID} bzw. Cache-Wurzel\{SID}\Sicherung.</summary>
    public string BackupDirectory { get; }

    public static string CurrentSid()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return identity.User!.Value;
    }

    /// <summary>%LocalAppData%\CosyTrack.Drive — Tokencache.</summary>
    public static string TokenCacheDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvaLin.Drive");
}
