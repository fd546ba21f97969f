/*
 * Builds, once per process, the list of counter definitions that PerfCounterPublisher registers
 * and fills. Each PerfSource value gets one definition, with a display name, a counter type and an
 * optional base type. Lookup tables for names, rate sources and average sources feed a single
 * classification step. The resulting Counters array is read when the counter set is created and
 * again on every publish.
 */
using System.Diagnostics.PerformanceData;

namespace LorvaLin.Drive.Agent.Performance;

/// <summary>
/// Kind is the agent's own classification, while Type and BaseType are what gets registered with
/// Windows. A non-null BaseType means a second counter at Id + 100 that carries the denominator.
/// </summary>
public sealed record PerfCounterDefinition(
    int Id, string Name, PerfCounterKind Kind,
    CounterType Type, CounterType? BaseType, PerfSource Source, bool PerDrive);

/// <summary>
/// Die Indikatoren der Kategorie „LorvaLin.Drive“: je <see cref="PerfSource"/> ein Eintrag, die Kennung ist
/// der Platz in der Instanz (unter <see cref="PerformanceService.Slots"/>), ein Basiswert liegt bei Kennung + 100.
/// Die GUIDs stehen ebenso im Manifest, das install.cmd registriert.
/// </summary>
public static class PerfCounterCatalog
{
    /// <summary>
    /// This GUID also forms the registry key that IsRegistered probes, so if no provider is
    /// registered under it, TryCreate returns null.
    /// </summary>
    public static readonly Guid ProviderGuid = new("9e655883-f79e-42a9-804d-187e9baa913b");
    public static readonly Guid CounterSetGuid = new("8e0cbeab-815c-4e95-a930-6bfe318679e5");

    /// <summary>
    /// Every PerfSource value needs an entry here. Counters reads Names[source] for all enum
    /// values, and a missing key throws while the static class initializes, which leaves the whole
    /// catalog unusable.
    /// </summary>
    private static readonly Dictionary<PerfSource, string> Names = new()
    {
        [PerfSource.FilesDownloaded] = "Heruntergeladene Dateien/s", [PerfSource.BytesDownloaded] = "Heruntergeladene Bytes/s",
        [PerfSource.FilesUploaded] = "Hochgeladene Dateien/s", [PerfSource.BytesUploaded] = "Hochgeladene Bytes/s",
        [PerfSource.UploadChunks] = "Upload-Blöcke/s", [PerfSource.DownloadMBps60] = "Download MB/s (60 s)",
        [PerfSource.UploadMBps60] = "Upload MB/s (60 s)", [PerfSource.OpenWait] = "Wartezeit Öffnen (ms)",
        [PerfSource.ListWait] = "Wartezeit Ordnerliste (ms)", [PerfSource.Callback] = "Dauer Treiberaufruf (ms)",
        [PerfSource.SlowOps] = "Langsame Vorgänge/s", [PerfSource.GraphRequests] = "Graph-Anfragen/s",
        [PerfSource.RestRequests] = "REST-Anfragen/s", [PerfSource.GraphLatency] = "Graph-Antwortzeit (ms)",
        [PerfSource.RestLatency] = "REST-Antwortzeit (ms)", [PerfSource.Throttled] = "Drosselungen/s",
        [PerfSource.RetryAfterSeconds] = "Retry-After (s)", [PerfSource.ServerErrors] = "Serverfehler/s",
        [PerfSource.ClientErrors] = "Clientfehler/s", [PerfSource.Token] = "Tokenabruf (ms)",
        [PerfSource.Delta] = "Delta-Abfrage (ms)", [PerfSource.DeltaChanges] = "Delta-Änderungen/s",
        [PerfSource.ReadCache] = "Lese-Cache Trefferquote (%)", [PerfSource.ReadCacheMB] = "Lese-Cache belegt (MB)",
        [PerfSource.Evictions] = "Cache-Räumungen/s", [PerfSource.DirCache] = "Verzeichnis-Cache Trefferquote (%)",
        [PerfSource.CacheVolumeFreeMB] = "Cache-Datenträger frei (MB)", [PerfSource.CacheVolumeWarningMB] = "Cache-Datenträger Warnschwelle (MB)",
        [PerfSource.BacklogItems] = "Rückstau Einträge", [PerfSource.BacklogMB] = "Rückstau (MB)",
        [PerfSource.OldestBacklogSec] = "Ältester Rückstau (s)", [PerfSource.Conflicts] = "Konflikte/s",
        [PerfSource.ConflictCopies] = "Konfliktkopien/s", [PerfSource.UploadFailures] = "Upload-Fehler/s",
        [PerfSource.MountedDrives] = "Eingebundene Laufwerke", [PerfSource.UptimeSec] = "Laufzeit (s)",
        [PerfSource.Online] = "Online", [PerfSource.LockWait] = "Sperrwartezeit (ms)",
        [PerfSource.SqliteCommit] = "SQLite-Commit (ms)", [PerfSource.SlowLogged] = "Protokollierte langsame Vorgänge/s",
        [PerfSource.TransfersActiveSmall] = "Übertragungen aktiv (klein)", [PerfSource.TransfersActiveLarge] = "Übertragungen aktiv (groß)",
        [PerfSource.TransferQueueSmall] = "Übertragungen wartend (klein)", [PerfSource.TransferQueueLarge] = "Übertragungen wartend (groß)",
        [PerfSource.ThrottleEventsPerMinute] = "Drosselungen je Minute", [PerfSource.UploadSessionsResumed] = "Upload-Sitzungen fortgesetzt",
        [PerfSource.UploadSessionsStarted] = "Upload-Sitzungen begonnen", [PerfSource.BandwidthLimitActive] = "Bandbreitenlimit aktiv",
        [PerfSource.UnsentMB] = "Ungesendet (MB)", [PerfSource.CacheOccupancy] = "Cache-Belegung (%)",
        [PerfSource.BrakeActive] = "Bremse aktiv", [PerfSource.WritesRejected] = "Abgewiesene Schreibvorgänge",
        [PerfSource.MassCopyDetected] = "Massenkopie erkannt", [PerfSource.MappingRefreshes] = "Zuordnungsaktualisierungen/s",
        [PerfSource.MappingRefreshFailures] = "Fehlgeschlagene Zuordnungsaktualisierungen/s", [PerfSource.MappingRefreshLastMs] = "Letzte Zuordnungsaktualisierung (ms)",
        [PerfSource.MappingsAdded] = "Zuordnungen hinzugefügt", [PerfSource.MappingsRemoved] = "Zuordnungen entfernt",
        [PerfSource.MappingsMarked] = "Zuordnungen vorgemerkt", [PerfSource.MappingsBlocked] = "Zuordnungen durch Bremse zurückgehalten",
    };

    /// <summary>
    /// These sources use RateOfCountPerSecond64. Windows divides the change in the raw value
    /// between two samples by the elapsed time, so the raw value has to be a running total and not
    /// a per-interval count.
    /// </summary>
    private static readonly HashSet<PerfSource> Rates =
    [
        PerfSource.FilesDownloaded, PerfSource.BytesDownloaded, PerfSource.FilesUploaded, PerfSource.BytesUploaded,
        PerfSource.UploadChunks, PerfSource.SlowOps, PerfSource.GraphRequests, PerfSource.RestRequests, PerfSource.Throttled,
        PerfSource.ServerErrors, PerfSource.ClientErrors, PerfSource.DeltaChanges, PerfSource.Evictions, PerfSource.Conflicts,
        PerfSource.ConflictCopies, PerfSource.UploadFailures, PerfSource.SlowLogged, PerfSource.MappingRefreshes,
        PerfSource.MappingRefreshFailures,
    ];

    /// <summary>
    /// The displayed value is the raw difference divided by the base difference between two
    /// samples. For example, a raw value that grows by 500 while its base grows by 5 shows 100.
    /// </summary>
    private static readonly HashSet<PerfSource> Averages =
    [
        PerfSource.OpenWait, PerfSource.ListWait, PerfSource.Callback, PerfSource.GraphLatency, PerfSource.RestLatency,
        PerfSource.Token, PerfSource.Delta, PerfSource.LockWait, PerfSource.SqliteCommit,
    ];

    /// <summary>Was eine Laufwerksinstanz aus ihren eigenen Messwerten füllt.</summary>
    private static readonly HashSet<PerfSource> PerDrive =
    [
        PerfSource.FilesDownloaded, PerfSource.BytesDownloaded, PerfSource.FilesUploaded, PerfSource.BytesUploaded,
        PerfSource.UploadChunks, PerfSource.DownloadMBps60, PerfSource.UploadMBps60, PerfSource.OpenWait, PerfSource.ListWait,
        PerfSource.Callback, PerfSource.SlowOps, PerfSource.Delta, PerfSource.DeltaChanges, PerfSource.ReadCache,
        PerfSource.DirCache, PerfSource.BacklogItems, PerfSource.BacklogMB, PerfSource.OldestBacklogSec, PerfSource.Conflicts,
        PerfSource.ConflictCopies, PerfSource.UploadFailures,
    ];

    /// <summary>
    /// This field has to stay after the lookup tables, because static field initializers run in
    /// text order; placed above them, it would read null sets. The array follows enum value order.
    /// </summary>
    public static readonly PerfCounterDefinition[] Counters = Enum.GetValues<PerfSource>().Select(source =>
    {
        // The first matching test wins, so a source listed in both Rates and Averages becomes a
        // rate. A source matched by none of the tests is a plain RawData64 value, for example
        // Online. ReadCache and DirCache use RawFraction64, so a raw value of 30 over a base of 40
        // shows 75 %. The two 60-second MB/s sources reuse the average type with a base.
        var (kind, type, baseType) =
            Rates.Contains(source) ? (PerfCounterKind.Rate, CounterType.RateOfCountPerSecond64, (CounterType?)null)
            : Averages.Contains(source) ? (PerfCounterKind.Avg, CounterType.AverageCount64, CounterType.AverageBase)
            : source is PerfSource.ReadCache or PerfSource.DirCache ? (PerfCounterKind.Frac, CounterType.RawFraction64, CounterType.RawBase64)
            : source is PerfSource.DownloadMBps60 or PerfSource.UploadMBps60 ? (PerfCounterKind.Mbps, CounterType.AverageCount64, CounterType.AverageBase)
            : (PerfCounterKind.Raw, CounterType.RawData64, (CounterType?)null);
        // Id is the enum number, and Publish also uses it as the index into its raw and base
        // arrays. Because base counters sit at Id + 100, no enum value may equal another value
        // plus 100.
        return new PerfCounterDefinition((int)source, Names[source], kind, type, baseType, source, PerDrive.Contains(source));
    }).ToArray();
}
