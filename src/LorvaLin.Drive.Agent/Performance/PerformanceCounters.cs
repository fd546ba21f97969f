/*
 * Declares two enums: the display kinds a counter can take, and the list of counters the drive
 * agent owns. Neither sets explicit member values, so each member's number comes from its
 * position.
 */
namespace LorvaLin.Drive.Agent.Performance;

/// <summary>Display kinds of the performance counters.</summary>
public enum PerfCounterKind { Rate, Raw, Avg, Frac, Mbps }

/// <summary>
/// The fixed table of drive-owned counters.
/// </summary>
public enum PerfSource
{
    /// <summary>
    /// Members take implicit values counting up from zero in declaration order, so FilesDownloaded
    /// is 0 and BytesDownloaded is 1. Inserting, removing or reordering a member shifts the value
    /// of every member after it.
    /// </summary>
    FilesDownloaded, BytesDownloaded, FilesUploaded, BytesUploaded, UploadChunks,
    DownloadMBps60, UploadMBps60,
    OpenWait, ListWait, Callback, SlowOps,
    GraphRequests, RestRequests, GraphLatency, RestLatency,
    Throttled, RetryAfterSeconds, ServerErrors, ClientErrors,
    Token, Delta, DeltaChanges,
    ReadCache, ReadCacheMB, Evictions, DirCache,
    CacheVolumeFreeMB, CacheVolumeWarningMB,
    BacklogItems, BacklogMB, OldestBacklogSec, Conflicts, ConflictCopies, UploadFailures,
    MountedDrives, UptimeSec, Online,
    LockWait, SqliteCommit, SlowLogged,
    TransfersActiveSmall, TransfersActiveLarge, TransferQueueSmall, TransferQueueLarge,
    ThrottleEventsPerMinute, UploadSessionsResumed, UploadSessionsStarted,
    BandwidthLimitActive, UnsentMB, CacheOccupancy,
    BrakeActive, WritesRejected, MassCopyDetected,
    MappingRefreshes, MappingRefreshFailures, MappingRefreshLastMs,
    /// <summary>
    /// Appending new counters after MappingsBlocked leaves the values of all existing members
    /// unchanged.
    /// </summary>
    MappingsAdded, MappingsRemoved, MappingsMarked, MappingsBlocked
}
