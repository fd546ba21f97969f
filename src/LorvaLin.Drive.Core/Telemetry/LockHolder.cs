namespace LorvaLin.Drive.Core.Telemetry;

/// <summary>
/// Who is holding a lock open at the moment a wait resolves.
///
/// The <c>Ns*</c> members are the metadata store, one per operation it performs.
/// <c>Queue*</c> are the sync queue's own database.
/// </summary>
public enum LockHolder : byte
{
    /// <summary>
    /// Zero is the enum's default, so a holder that was never set reads as Other.
    /// </summary>
    Other = 0,

    NsLookup = 1,
    NsEnumerate = 2,
    NsHandle = 3,
    NsCreate = 4,
    NsRename = 5,
    NsDelete = 6,
    NsWrite = 7,
    NsRollback = 8,

    QueueScan = 9,
    QueueUpdate = 10,
    QueueSynced = 11,
    QueueSweep = 12,

    FileHandle = 13,
    DirListing = 14,
    ScopeLoad = 15,
    Mount = 16,
    Activity = 17,
    Notices = 18,
    Token = 19,

    CacheIndex = 20,
    /// <summary>
    /// The byte underlying type caps members at 255.
    /// </summary>
    DirStore = 21,
}

/// <summary>
/// Members take implicit values 0, 1 and 2 in declaration order, so inserting or reordering one
/// renumbers the ones after it.
/// </summary>
public enum RequestKind : int { Graph, Rest, Content }

/// <summary>
/// Which stage of the pipeline a span measures.
/// </summary>
public enum Step : byte
{
    // Handle lifecycle — one span per kernel callback.
    CbfsCreate = 0,
    CbfsOpen = 1,
    CbfsRead = 2,
    CbfsWrite = 3,
    CbfsClose = 4,
    CbfsEnumerate = 5,
    CbfsRename = 6,
    CbfsCanDelete = 7,
    CbfsDelete = 8,
    CbfsSetInfo = 9,
    CbfsGetInfo = 10,
    CbfsFlush = 11,

    // Local cache.
    CacheLookup = 12,
    CacheLoad = 13,
    CacheWrite = 14,
    CacheEvict = 15,

    // Directory-listing store.
    DirLoad = 16,

    // SQLite local store.
    SqliteJournal = 17,
    SqliteCommit = 18,
    SqliteQuery = 19,

    // Local resource locks.
    LockWait = 20,

    // Network stages.
    HttpGraph = 21,
    HttpRest = 22,
    HttpContent = 23,

    // The wait to get a request slot.
    HttpSlotWait = 24,

    /// <summary>
    /// Numbers are explicit, so a new member can take the next free value without shifting the
    /// others.
    /// </summary>
    Token = 25,

    SafeSaveDetect = 26,

    // Graph delta round trips.
    DeltaProcess = 27,

    ConflictCheck = 28,

    // One step of a chunked upload.
    UploadChunk = 29,

    LockHold = 30,

    // Refresh: the local query and the two halves of applying a delta batch.
    RefreshQuery = 31,
    RefreshDiff = 32,
    RefreshApply = 33,
}
