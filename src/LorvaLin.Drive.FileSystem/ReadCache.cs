/*
 * Keeps local copies of remote file versions in one directory and records them in a database index
 * keyed by drive and item, with each version's file name derived from the item id plus a hash of
 * drive and ETag. OpenAsync reuses a matching copy, or else joins a shared full download or a
 * streaming partial download. It hands back a CachedFile whose count in _openCounts keeps eviction
 * from deleting the file. Downloads and imports write the version into the index and remove the
 * file of the version it replaces; RegisterAsync then starts eviction in the background, which
 * removes entries oldest access first and cleans up orphan files. Index access in FindAsync,
 * TouchAsync, RegisterAsync, ImportAsync and EnforceLimitsAsync is serialized through _dbLock,
 * while ListAsync and GetSizeAsync open their own context without it.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;
using LorvaLin.Drive.FileSystem.Capacity;
using LorvaLin.Drive.FileSystem.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using IOFile = System.IO.File;
using IOPath = System.IO.Path;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Der Read-Cache: Lokale Kopien von Remote-Dateien, die erst beim Öffnen geladen werden
/// (Hydration-on-Open).
/// </summary>
public sealed class ReadCache : IDisposable
{
    private readonly string _directory;
    private readonly string _databasePath;
    private readonly IRemoteDriveService _remote;
    private readonly IActivityLog _log;
    /// <summary>
    /// Set once through RangeUnsupported and never reset, after which UseStreaming refuses
    /// streaming for every later open; volatile so a set on one thread is seen by opens on others.
    /// </summary>
    private volatile bool _rangeUnsupported;

    /// <summary>
    /// Returns bare file names inside the cache directory, not full paths; a null callback means
    /// nothing is pinned.
    /// </summary>
    public Func<HashSet<string>> PinnedFiles { get; set; }

    /// <summary>
    /// Geschützte Dateien, als Dateinamen im Cache-Verzeichnis.
    /// </summary>
    private HashSet<string> Pinned()
    {
        // The callback runs anew on every check, so a changed pin list takes effect at the next
        // open, replacement or eviction.
        try { return PinnedFiles?.Invoke() ?? new HashSet<string>(); }
        catch (Exception e) when (e is not OutOfMemoryException) { return new HashSet<string>(); } // ein fehlerhafter Datei-Schutz verändert das Cache-Verhalten nicht
    }

    /// <summary>
    /// Pfad der Cache-Datei zu einer Fassung, sofern sie vorhanden ist; sonst <c>null</c>.
    /// </summary>
    public string PinnedFile(string driveId, string itemId, string eTag)
    {
        // Only the version's name is computed here; the index is not consulted, so a pinned file
        // is found even after the index points at a newer version.
        var path = IOPath.Combine(_directory, FileNameFor(driveId, itemId, eTag));
        return IOFile.Exists(path) ? path : null;
    }
    /// <summary>
    /// Optional; when unset, downloads run without a transfer entry and report progress only to
    /// telemetry.
    /// </summary>
    public ITransferMonitor Transfers { get; set; }

    /// <summary>
    /// Cache-Verzeichnis und Kapazität – für die Übersicht der im Cache liegenden Dateien.
    /// </summary>
    public string CacheDirectory => _directory;
    public long QuotaBytes => _quotaBytes;
    /// <summary>
    /// Read on every eviction pass, so a value set by UpdateLimits applies from the next pass on.
    /// </summary>
    private long _quotaBytes;
    /// <summary>
    /// Eviction treats entries whose last access lies more than this many days back as expired.
    /// </summary>
    private int _retentionDays;

    /// <summary>
    /// Sammelt gleichzeitig angeforderte Vollkopien derselben Dateifassung zu einem
    /// gemeinsamen Download. Der Schlüssel enthält die Fassung: Ändert sich die
    /// Datei, beginnt ein neuer Abruf.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<string>>> _downloads = new(StringComparer.Ordinal);

    /// <summary>
    /// Wie viele Operationen je Cache-Datei noch geöffnete Handles halten. Verdrängung löscht
    /// Dateien aus genau diesem Verzeichnis und überspringt dabei geöffnete Dateien.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _openCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes the index accesses listed in the overview; eviction holds it while deleting
    /// files, so opens that look up or touch the index wait behind it.
    /// </summary>
    private readonly SemaphoreSlim _dbLock = new(1, 1);

    public ReadCache(string directory, string databasePath, IRemoteDriveService remote,
                     IActivityLog log, int quotaMB, int retentionDays)
    {
        _directory = directory;
        _databasePath = databasePath;
        _remote = remote;
        _log = log;
        // The long literal makes the multiplication 64-bit: 4096 MB gives 4,294,967,296 bytes,
        // which would overflow an int.
        _quotaBytes = quotaMB * 1024L * 1024L;
        _retentionDays = retentionDays;
        Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Only stores the values; nothing is evicted until EnforceLimitsAsync runs next.
    /// </summary>
    public void UpdateLimits(int quotaMB, int retentionDays)
    {
        _quotaBytes = quotaMB * 1024L * 1024L;
        _retentionDays = retentionDays;
    }

    /// <summary>Speicher-Schutz des Agents: die Verdrängung hält <see cref="CapacityGuard.ReadCacheQuota"/> ein; ohne Zuweisung das Kontingent allein.</summary>
    public CapacityGuard? Capacity { get; set; }

    /// <summary>
    /// Verdrängung. Aus: <see cref="EnforceLimitsAsync"/> räumt nichts weg.
    /// </summary>
    public bool EvictionEnabled { get; set; } = true;

    /// <summary>
    /// Erst ab dieser Größe wird gestreamt; kleinere Dateien werden vollständig geladen.
    /// 0 = ausgeschaltet.
    /// </summary>
    public long StreamingThresholdBytes { get; set; } = 64L * 1024 * 1024;

    internal int StreamingChunkBytes { get; set; } = 4 * 1024 * 1024;
    internal int StreamingReadAheadChunks { get; set; } = 2;

    /// <summary>Laufende Teilstände je Fassung: weitere Öffnungen schließen sich an und lesen
    /// aus derselben Datei.</summary>
    private readonly ConcurrentDictionary<string, Lazy<PartialDownload>> _partials = new(StringComparer.Ordinal);

    /// <summary>
    /// Öffnet den lokalen Pfad einer (Version der) Remote-Datei. Ist die lokale Kopie noch die
    /// aktuelle Fassung, kommt sie aus dem Cache; sonst wird sie geladen. Der Rückgabewert ist ein
    /// <see cref="CachedFile"/>, das die Datei bis zum Dispose als geöffnet führt.
    /// </summary>
    public async Task<CachedFile> OpenAsync(DownloadRequest request, CancellationToken ct, bool streaming = false)
    {
        // The name depends on the requested ETag, so a new version gets a new file while the old
        // one stays until it is replaced or evicted.
        var fileName = FileNameFor(request.DriveId, request.ItemId, request.ETag);
        var path = IOPath.Combine(_directory, fileName);
        var total = Steps.Start();

        var cached = await FindAsync(request.DriveId, request.ItemId).ConfigureAwait(false);
        // A hit needs matching ETag and file name in the index, an existing file and a length
        // equal to request.Size; a file of 10 bytes for a request of 12 falls through to a
        // download.
        if (cached != null && cached.ETag == request.ETag && cached.FileName == fileName &&
            IOFile.Exists(path) &&
            new FileInfo(path).Length == request.Size)
        {
            // The handle is counted before the await on TouchAsync, so an eviction pass running
            // meanwhile already sees the file as open.
            var cachedHandle = Acquire(path, request.ETag, request.Size, fromCache: true);
            Telemetry.Drive(request.DriveLetter).ReadCacheLookup(hit: true);
            // Refreshing LastAccessUtc moves the entry to the back of eviction's oldest-first
            // order.
            await TouchAsync(request.DriveId, request.ItemId).ConfigureAwait(false);
            Steps.End(Step.CacheLookup, ref total);
            _log.Write(request.ToLog(LogSeverity.Info, "Lesen aus Read-Cache", "Cache-Treffer"));
            return cachedHandle;
        }

        // Eine geschützte Kopie dieser Fassung liegt noch unter ihrem Namen, obwohl der Eintrag
        // auf eine andere Datei zeigt: sie wird weiter benutzt.
        if (cached?.FileName != fileName && IOFile.Exists(path) && Pinned().Contains(fileName))
        {
            // The length comes from the file, since the older pinned version may differ from
            // request.Size; its index entry is not touched.
            var stale = Acquire(path, request.ETag, new FileInfo(path).Length, fromCache: true);
            Telemetry.Drive(request.DriveLetter).ReadCacheLookup(hit: true);
            Steps.End(Step.CacheLookup, ref total);
            _log.Write(request.ToLog(LogSeverity.Info, "Lesen aus Read-Cache", "Geschützte ältere Fassung"));
            return stale;
        }
        Steps.End(Step.CacheLookup, ref total);

        // Eviction's orphan check splits this key at '|' and takes the second part as the item id.
        var key = $"{request.DriveId}|{request.ItemId}|{request.ETag}";
        var metrics = Telemetry.Drive(request.DriveLetter);
        metrics.ReadCacheLookup(hit: false);
        // Without the caller's request or when UseStreaming declines, even large files are
        // downloaded completely before the open returns.
        if (streaming && UseStreaming(request))
        {
            var join = Steps.Continue(ref total);
            Steps.End(Step.CacheLoad, ref join);
            return OpenPartial(request, key, fileName);
        }

        var start = Stopwatch.GetTimestamp();
        var hydrating = Steps.Continue(ref total);
        // Concurrent callers may each build a Lazy, but only the stored one is returned and its
        // Lazy runs DownloadAsync once; CancellationToken.None keeps the shared download
        // independent of any single caller.
        var lazy = _downloads.GetOrAdd(key, _ => new Lazy<Task<string>>(() =>
            DownloadAsync(request, fileName, CancellationToken.None)));
        try
        {
            // WaitAsync statt ct-Übergabe an DownloadAsync: der Abbruch eines Aufrufers beendet
            // nicht den mit anderen Aufrufern geteilten Download.
            var file = await lazy.Value.WaitAsync(ct).ConfigureAwait(false);
            // Measures this caller's wait from its own start, including when it joined a download
            // already under way.
            metrics.OpenWait(start);
            Steps.End(Step.CacheLoad, ref hydrating);
            // The returned path can differ from the one computed above when the server delivered a
            // different ETag.
            return Acquire(file, request.ETag, new FileInfo(file).Length, fromCache: false);
        }
        finally
        {
            // The entry is removed only once its task has finished, successfully or not, so the
            // next open starts a new download; while it still runs, for instance after this caller
            // was cancelled, the entry stays for the others.
            if (lazy.IsValueCreated && lazy.Value.IsCompleted)
                // Genau diese Instanz entfernen, nicht einen inzwischen neu angelegten Abruf gleichen Schlüssels.
                _downloads.TryRemove(new KeyValuePair<string, Lazy<Task<string>>>(key, lazy));
        }
    }

    private async Task<string> DownloadAsync(DownloadRequest request, string fileName, CancellationToken ct)
    {
        var path = IOPath.Combine(_directory, fileName);
        // Eight hex digits of a new GUID keep two downloads of the same version apart, and
        // CreateNew fails instead of overwriting an existing work file.
        var workPath = path + "." + Guid.NewGuid().ToString("N")[..8] + ".part";
        var log = _log;
        var pegel = Stopwatch.StartNew();
        log.Write(request.ToLog(LogSeverity.Info, "Download gestartet", "Gestartet"));
        using var transfer = Transfers?.Begin(request.LocalPath, $"{request.DriveLetter}:", false, request.Size);
        var meter = Telemetry.Drive(request.DriveLetter);
        var count = new MeteredProgress(meter, false, transfer != null ? new TransferProgress(transfer) : null);
        string etag;
        try
        {
            // The stream is closed at the end of this block, before the work file is moved, so the
            // move does not meet an open handle.
            await using (var stream = new FileStream(workPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                                     bufferSize: 64 * 1024, FileOptions.Asynchronous))
            {
                // The remote call returns the ETag of the content actually delivered, which can be
                // empty.
                etag = await _remote.DownloadAsync(request.DriveId, request.ItemId, stream, count, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }
            transfer?.Complete();
        }
        catch (Exception ex)
        {
            // On any failure, cancellation included, the partial work file is removed and the
            // exception is rethrown, so every caller waiting on the shared task receives it.
            TryDelete(workPath);
            // The error code is the remote status code when a RemoteException carries one,
            // otherwise the exception's type name.
            log.Write(request.ToLog(LogSeverity.Error, "Download", "Fehler", pegel.ElapsedMilliseconds) with
            {
                ErrorCode = (ex is RemoteException re ? re.StatusCode?.ToString() : null) ?? ex.GetType().Name,
                ErrorText = ex.Message,
            });
            throw;
        }

        if (string.IsNullOrEmpty(etag)) etag = request.ETag;
        if (etag != null && etag != request.ETag)
        {
            // Die Remote-Datei hat sich seit der Enumeration geändert: unter ihrer wahren Fassung ablegen.
            fileName = FileNameFor(request.DriveId, request.ItemId, etag);
            path = IOPath.Combine(_directory, fileName);
        }

        var written = new FileInfo(workPath).Length;
        count.Complete(written);
        // If a file of this version already exists, for example from an import or an earlier
        // download, it is kept and the new copy is discarded.
        if (IOFile.Exists(path)) TryDelete(workPath);
        else IOFile.Move(workPath, path);
        // Registration follows the move, so the index never names a file that is not yet in place.
        await RegisterAsync(request, etag, fileName, written).ConfigureAwait(false);
        log.Write(request.ToLog(LogSeverity.Info, "Download", "OK", pegel.ElapsedMilliseconds) with
        {
            ETagAfter = etag,
            Message = $"{written:N0} Bytes in {pegel.ElapsedMilliseconds} ms geladen.",
        });
        return path;
    }

    internal async Task RegisterAsync(DownloadRequest request, string eTag, string fileName, long size)
    {
        // The same timestamp goes into DownloadedUtc and LastAccessUtc, so a fresh entry counts as
        // just used and comes last in eviction order.
        var stamped = DateTime.UtcNow;
        string superseded = null;
        var timer = Steps.Start();
        await Steps.WaitAsync(_dbLock, default).ConfigureAwait(false);
        var lockHold = Steps.BeginHold(LockHolder.CacheIndex);
        try
        {
            await using var db = CacheDbContext.Open(_databasePath);
            var existing = await db.ReadCache.FindAsync(request.DriveId, request.ItemId).ConfigureAwait(false);
            if (existing == null)
                db.ReadCache.Add(new ReadCacheEntity
                {
                    DriveId = request.DriveId, ItemId = request.ItemId, ETag = eTag, FileName = fileName,
                    Size = size, DownloadedUtc = stamped, LastAccessUtc = stamped, LocalPath = request.LocalPath,
                });
            else
            {
                // A different name means the previous version's file is no longer referenced; the
                // comparison ignores case like the name sets used for open and pinned files.
                if (!string.Equals(existing.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                    superseded = existing.FileName;
                existing.ETag = eTag; existing.FileName = fileName; existing.Size = size;
                existing.DownloadedUtc = stamped; existing.LastAccessUtc = stamped; existing.LocalPath = request.LocalPath;
            }
            // Not cancellable, because the file has already been moved into place and the index
            // must follow it.
            await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally { Steps.EndHold(ref lockHold); _dbLock.Release(); }
        Steps.End(Step.CacheWrite, ref timer);
        // The deletion runs after the lock is released and skips the file if it is open or pinned.
        if (superseded != null) DeleteIfUnused(IOPath.Combine(_directory, superseded));
        // Fire-and-forget; eviction logs its own failures, and the entry just written has the
        // newest access time, so quota pressure removes it last.
        _ = Task.Run(() => EnforceLimitsAsync(CancellationToken.None));
    }

    /// <summary>
    /// Übernimmt eine lokal vorhandene Datei als Fassung in den Cache. Lässt sie sich nicht
    /// kopieren, geschieht nichts.
    /// </summary>
    public async Task ImportAsync(string driveId, string itemId, string eTag, string sourceFile, string localPath = null)
    {
        var fileName = FileNameFor(driveId, itemId, eTag);
        var target = IOPath.Combine(_directory, fileName);
        var timer = Steps.Start();
        // Overwrites an existing copy of the same version; only IOException ends the import
        // silently, other exceptions propagate.
        try { IOFile.Copy(sourceFile, target, overwrite: true); } catch (IOException) { return; }
        var size = new FileInfo(target).Length;
        var stamped = DateTime.UtcNow;
        string superseded = null;
        await Steps.WaitAsync(_dbLock, default).ConfigureAwait(false);
        var lockHold = Steps.BeginHold(LockHolder.CacheIndex);
        try
        {
            await using var db = CacheDbContext.Open(_databasePath);
            var existing = await db.ReadCache.FindAsync(driveId, itemId).ConfigureAwait(false);
            if (existing == null)
                db.ReadCache.Add(new ReadCacheEntity
                {
                    DriveId = driveId, ItemId = itemId, ETag = eTag, FileName = fileName,
                    Size = size, DownloadedUtc = stamped, LastAccessUtc = stamped, LocalPath = localPath,
                });
            else
            {
                if (!string.Equals(existing.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                    superseded = existing.FileName;
                existing.ETag = eTag; existing.FileName = fileName; existing.Size = size;
                // A null localPath keeps the stored local path, whereas RegisterAsync always
                // overwrites it.
                existing.DownloadedUtc = stamped; existing.LastAccessUtc = stamped; existing.LocalPath = localPath ?? existing.LocalPath;
            }
            await db.SaveChangesAsync(default).ConfigureAwait(false);
        }
        finally { Steps.EndHold(ref lockHold); _dbLock.Release(); }
        Steps.End(Step.CacheWrite, ref timer);
        // Unlike RegisterAsync, an import does not start an eviction pass.
        if (superseded != null) DeleteIfUnused(IOPath.Combine(_directory, superseded));
    }

    /// <summary>
    /// With all set, every entry that is neither open nor pinned is removed, regardless of age or
    /// quota.
    /// </summary>
    public async Task EnforceLimitsAsync(CancellationToken ct, bool all = false)
    {
        if (!EvictionEnabled) return;
        // The pin list is read once, before waiting for the lock, and used for the whole pass.
        var pinned = Pinned();
        var evictionTotal = Steps.Start();
        await Steps.WaitAsync(_dbLock, ct).ConfigureAwait(false);
        var lockHold = Steps.BeginHold(LockHolder.CacheIndex);
        try
        {
            try
            {
                await using var db = CacheDbContext.Open(_databasePath);
                // Oldest access first: once an entry is neither expired nor over quota, later
                // entries are newer and the loop stops. Example with quota 100 and sizes 40, 30,
                // 50 (total 120), none expired: 40 goes because 120 > 100, then 120 − 40 = 80
                // stops the loop.
                var entries = await db.ReadCache
                    .OrderBy(e => e.LastAccessUtc)
                    .ToListAsync(ct).ConfigureAwait(false);
                var total = entries.Sum(e => e.Size);
                var deadline = DateTime.UtcNow.AddDays(-_retentionDays);
                long freed = 0;
                var freedCount = 0;
                foreach (var entry in entries)
                {
                    var expired = all || entry.LastAccessUtc < deadline;
                    // Recomputed for each entry; the capacity guard, if set, can return a limit
                    // other than _quotaBytes.
                    var overQuota = total - freed > (Capacity?.ReadCacheQuota(_quotaBytes) ?? _quotaBytes);
                    if (!expired && !overQuota) break;
                    var path = IOPath.Combine(_directory, entry.FileName);
                    // Skipped entries add nothing to freed, so while over quota the loop moves on
                    // to newer entries.
                    if (!IsOpen(path) && !pinned.Contains(entry.FileName)) // geöffnete und geschützte Dateien bleiben
                    {
                        TryDelete(path);
                        db.ReadCache.Remove(entry);
                        freed += entry.Size;
                        freedCount++;
                        _log.Write(new LogEntry
                        {
                            Category = LogCategory.CacheEviction, Severity = LogSeverity.Info,
                            Operation = "Verdrängung",
                            Result = all ? "Abmeldung (Read-Cache leeren)" : expired ? "Haltedauer abgelaufen" : "Kontingent überschritten",
                            DriveId = entry.DriveId, ItemId = entry.ItemId,
                            Message = $"{entry.Size:N0} Bytes freigegeben (zuletzt benutzt {entry.LastAccessUtc:u}).",
                        });
                    }
                }
                if (freedCount > 0) { await db.SaveChangesAsync(ct).ConfigureAwait(false); Telemetry.Evicted(freedCount); }

                // Verwaiste Dateien: ohne Eintrag, ungeschützt, nicht geöffnet und kein laufender Abruf.
                var known = entries.Select(e => e.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The ten-minute window spares a file that was moved into place but not yet
                // registered. The _downloads check spares any name beginning with a running
                // download's item id, which covers its .part work file, as in key "d|abc|E"
                // sparing "abc_…bin.1a2b3c4d.part".
                foreach (var file in Directory.EnumerateFiles(_directory))
                {
                    var name = IOPath.GetFileName(file);
                    if (!known.Contains(name) && !pinned.Contains(name) && !IsOpen(file) && !IsPartialPath(file) &&
                        IOFile.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddMinutes(-10) &&       // offenes Rennfenster
                        !_downloads.Keys.Any(k => name.StartsWith(k.Split('|')[1], StringComparison.Ordinal))) // schwebender Abruf
                        TryDelete(file);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Write(new LogEntry
                {
                    Category = LogCategory.CacheEviction, Severity = LogSeverity.Warning,
                    Operation = "Verdrängung", Result = "Fehler", ErrorText = ex.Message,
                });
            }
        }
        finally
        {
            Steps.EndHold(ref lockHold);
            _dbLock.Release();
            Steps.End(Step.CacheEvict, ref evictionTotal);
        }
    }

    /// <summary>
    /// Returns one sorted page, the number of matching rows for paging, and totals per drive; this
    /// runs on its own connection without _dbLock.
    /// </summary>
    public async Task<(IReadOnlyList<ListEntry> Page, int Matching,
                       IReadOnlyList<(string DriveId, long Bytes, int Files, string SamplePath)> PerDrive)>
        ListAsync(string filter, string sort, bool descending, int offset, int limit, CancellationToken ct)
    {
        // Filter kommt in Bindungen, Sortierung nur über eine feste Spaltenauswahl.
        var order = (sort switch
        {
            "name" => "name COLLATE NOCASE",
            "size" => "size",
            _ => "last_access_utc",
        }) + (descending ? " DESC" : " ASC");

        await using var db = CacheDbContext.Open(_databasePath);
        var conn = (SqliteConnection)db.Database.GetDbConnection();
        await conn.OpenAsync(ct).ConfigureAwait(false);

        var where = string.IsNullOrWhiteSpace(filter) ? "" : " WHERE name LIKE $f ESCAPE '\\'";
        // Backslash is escaped first so the escapes added for % and _ are not doubled: 5%_a\b
        // becomes %5\%\_a\\b%.
        var like = string.IsNullOrWhiteSpace(filter) ? null :
            "%" + filter.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

        var page = new List<ListEntry>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"SELECT * FROM ({BaseSql}){where} ORDER BY {order} LIMIT $l OFFSET $o";
            if (like != null) cmd.Parameters.AddWithValue("$f", like);
            cmd.Parameters.AddWithValue("$l", limit);
            cmd.Parameters.AddWithValue("$o", offset);
            using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // Column order follows BaseSql: drive, item, size, last access, file name, name,
                // local path; an empty name is shown as the item placeholder.
                var local = r.GetString(5);
                page.Add(new ListEntry(
                    r.GetString(0), r.GetString(1),
                    local.Length > 0 ? local : "(Element " + r.GetString(1) + ")",
                    r.GetInt64(2), r.GetDateTime(3),
                    IsOpen(IOPath.Combine(_directory, r.GetString(4))),
                    r.IsDBNull(6) ? null : r.GetString(6)));
            }
        }

        int matching;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"SELECT COUNT(*) FROM ({BaseSql}){where}";
            if (like != null) cmd.Parameters.AddWithValue("$f", like);
            // The same filter without LIMIT and OFFSET, so the count covers all pages.
            matching = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
        }

        var perDrive = new List<(string, long, int, string)>();
        using (var cmd = conn.CreateCommand())
        {
            // Ignores the filter; MAX picks one sample local path per drive, the greatest string.
            cmd.CommandText = "SELECT drive_id, SUM(size), COUNT(*), MAX(local_path) FROM read_cache GROUP BY drive_id";
            using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
                perDrive.Add((r.GetString(0), r.GetInt64(1), r.GetInt32(2), r.IsDBNull(3) ? null : r.GetString(3)));
        }

        return (page, matching, perDrive);
    }

    /// <summary>Cache-Einträge mit Anzeigenamen: der Name aus dem Katalog, sonst der letzte
    /// Abschnitt des lokalen Pfads, sonst leer.</summary>
    private const string BaseSql =
        "SELECT rc.drive_id, rc.item_id, rc.size, rc.last_access_utc, rc.file_name,\r\n" +
        "       COALESCE((SELECT i.name FROM items i WHERE i.drive_id = rc.drive_id AND i.item_id = rc.item_id LIMIT 1),\r\n" +
        "                REPLACE(rc.local_path, RTRIM(rc.local_path, REPLACE(rc.local_path, '\\', '')), ''), '') AS name,\r\n" +
        "       rc.local_path\r\n" +
        "FROM read_cache rc";

    /// <summary>
    /// Sums the sizes recorded in the index, not the bytes on disk; an empty table gives null,
    /// returned as 0.
    /// </summary>
    public async Task<long> GetSizeAsync()
    {
        await using var db = CacheDbContext.Open(_databasePath);
        return await db.ReadCache.SumAsync(e => (long?)e.Size).ConfigureAwait(false) ?? 0;
    }

    /// <summary>Die Datenbankverbindung wird je Vorgang geöffnet; hier bleibt nur die Sperre freizugeben.</summary>
    public void Dispose() => _dbLock.Dispose();

    /// <summary>
    /// A decrement floored at zero; an unknown path gets a count of 0, and entries stay in the
    /// dictionary.
    /// </summary>
    internal void Release(string path) => _openCounts.AddOrUpdate(path, 0, (_, c) => Math.Max(0, c - 1));

    private CachedFile Acquire(string path, string eTag, long size, bool fromCache)
    {
        // Counted before construction, and undone if the constructor throws.
        _openCounts.AddOrUpdate(path, 1, (_, c) => c + 1);
        try { return new CachedFile(this, path, eTag, size, fromCache); }
        catch { Release(path); throw; }
    }
    /// <summary>
    /// Keys compare without regard to case but must be the full path in the form Acquire used.
    /// </summary>
    private bool IsOpen(string path) => _openCounts.TryGetValue(path, out var c) && c > 0;

    /// <summary>
    /// Räumt eine abgelöste Cache-Datei weg, sofern sie weder geöffnet noch geschützt ist.
    /// </summary>
    private void DeleteIfUnused(string path)
    {
        // Pin names are compared by file name only.
        if (!IsOpen(path) && !Pinned().Contains(IOPath.GetFileName(path))) TryDelete(path);
    }

    private async Task<ReadCacheEntity> FindAsync(string driveId, string itemId)
    {
        await Steps.WaitAsync(_dbLock, default).ConfigureAwait(false);
        var lockHold = Steps.BeginHold(LockHolder.CacheIndex);
        try
        {
            await using var db = CacheDbContext.Open(_databasePath);
            // The entity is returned untracked because its context is disposed when this method
            // returns.
            return await db.ReadCache.AsNoTracking().FirstOrDefaultAsync(e => e.DriveId == driveId && e.ItemId == itemId).ConfigureAwait(false);
        }
        finally { Steps.EndHold(ref lockHold); _dbLock.Release(); }
    }

    private async Task TouchAsync(string driveId, string itemId)
    {
        await Steps.WaitAsync(_dbLock, default).ConfigureAwait(false);
        var lockHold = Steps.BeginHold(LockHolder.CacheIndex);
        try
        {
            await using var db = CacheDbContext.Open(_databasePath);
            // A single UPDATE without loading the row; if the entry is gone, nothing changes.
            await db.ReadCache
                .Where(e => e.DriveId == driveId && e.ItemId == itemId)
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.LastAccessUtc, DateTime.UtcNow)).ConfigureAwait(false);
        }
        finally { Steps.EndHold(ref lockHold); _dbLock.Release(); }
    }

    /// <summary>
    /// Lokaler Name einer Fassung: Element-ID und ein Hash aus Laufwerk und ETag.
    /// </summary>
    internal static string FileNameFor(string driveId, string itemId, string eTag)
    {
        // SHA-256 of the UTF-8 text drive|ETag, hex-encoded and cut to 16 characters (8 bytes);
        // item "abc" gives "abc_" + 16 hex + ".bin", and every version shares the item-id prefix
        // the orphan check relies on.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(driveId + "|" + eTag)))[..16];
        return itemId + "_" + hash + ".bin";
    }

    private static void TryDelete(string path)
    {
        // Failed deletions are ignored; a file whose entry was removed becomes an orphan that a
        // later eviction pass deletes once it is old enough.
        try { IOFile.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A snapshot of partials that have been created; Lazy values never evaluated are left out.
    /// </summary>
    internal IReadOnlyCollection<PartialDownload> ActivePartials =>
        _partials.Values.Where(l => l.IsValueCreated).Select(l => l.Value).ToList();

    /// <summary>
    /// Zero disables streaming; with the default 64 MiB (67,108,864 bytes), a file of exactly that
    /// size streams.
    /// </summary>
    private bool UseStreaming(DownloadRequest request) =>
        StreamingThresholdBytes > 0 && request.Size >= StreamingThresholdBytes && !_rangeUnsupported;

    private CachedFile OpenPartial(DownloadRequest request, string key, string fileName)
    {
        // Schließt sich an den laufenden Teilstand an; ist dieser schon beendet, wird er
        // entfernt und ein neuer begonnen.
        while (true)
        {
            var lazy = _partials.GetOrAdd(key, _ => new Lazy<PartialDownload>(() =>
                new PartialDownload(this, request, key, fileName)));
            var @partial = lazy.Value;
            // False means the partial has already ended; exactly that instance is removed and the
            // loop creates a new one.
            if (@partial.TryAddRef())
                return new CachedFile(this, @partial, request.ETag);
            _partials.TryRemove(new KeyValuePair<string, Lazy<PartialDownload>>(key, lazy));
        }
    }

    internal void Forget(PartialDownload partial)
    {
        // Removes the entry only while it still holds this instance, so a newer partial under the
        // same key survives.
        if (_partials.TryGetValue(partial.Key, out var lazy) && lazy.IsValueCreated && ReferenceEquals(lazy.Value, partial))
            _partials.TryRemove(new KeyValuePair<string, Lazy<PartialDownload>>(partial.Key, lazy));
    }

    internal void RangeUnsupported() => _rangeUnsupported = true;

    internal LorvaLin.Drive.Core.Remote.IRemoteDriveService Remote => _remote;
    internal LorvaLin.Drive.Core.Logging.IActivityLog Log => _log;

    /// <summary>
    /// Lets the orphan pass spare the work file of a running partial; the comparison ignores case.
    /// </summary>
    internal bool IsPartialPath(string path) => _partials.Values.Any(l => l.IsValueCreated && string.Equals(l.Value.PartPath, path, StringComparison.OrdinalIgnoreCase));

    public sealed record ListEntry(string DriveId, string ItemId, string Name, long Size, DateTime LastAccessUtc, bool IsOpen, string LocalPath);
}
