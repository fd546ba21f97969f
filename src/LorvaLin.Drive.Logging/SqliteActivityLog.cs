/*
 * Persists activity log entries to a local SQLite database through a bounded in-memory queue.
 * Write fills in user, session, machine and version defaults and enqueues each entry without
 * blocking. A single background loop, started by the constructor, drains the queue in batches and
 * inserts each batch in one transaction. At most hourly, that loop also prunes rows by age and by
 * file size. Every database operation opens its own unpooled connection; FlushAsync polls until
 * the queue is empty, and DisposeAsync completes the queue and waits briefly for the loop.
 */
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Storage;

namespace LorvaLin.Drive.Logging;

public sealed class SqliteActivityLog : IActivityLog, IAsyncDisposable
{
    /// <summary>
    /// Parses the stored connection string again, so it returns exactly what the constructor put
    /// into DataSource.
    /// </summary>
    public string DatabasePath => new SqliteConnectionStringBuilder(_connectionString).DataSource;

    /// <summary>
    /// When 50,000 entries are waiting, the oldest one is evicted to make room and counted in
    /// _dropped, so the caller is not blocked.
    /// </summary>
    private const int QueueCapacity = 50_000;
    /// <summary>
    /// Upper bound on entries read per transaction; a batch can hold one more row when a
    /// dropped-entries notice is appended.
    /// </summary>
    private const int BatchSize = 500;

    private readonly string _connectionString;
    private readonly Channel<LogEntry> _queue;
    private readonly Task _writer;
    private readonly IEventLogWriter? _eventLog;
    private readonly string _windowsUser;
    private readonly int _sessionId;
    private readonly string _machine;
    private readonly string _version;
    private int _retentionDays;
    private long _maxBytes;
    /// <summary>
    /// Count of entries evicted from the full queue; it is incremented by the channel callback and
    /// swapped back to zero by the writer loop.
    /// </summary>
    private long _dropped;
    /// <summary>
    /// Volatile because SetUpn runs on callers' threads while Write and the writer loop read the
    /// value.
    /// </summary>
    private volatile string? _upn;
    /// <summary>
    /// MinValue makes the first successful batch run Maintenance immediately.
    /// </summary>
    private DateTime _nextMaintenance = DateTime.MinValue;

    public bool DebugEnabled { get; set; }

    public SqliteActivityLog(string databasePath, int retentionDays, int maxMB, IEventLogWriter? eventLog = null)
    {
        CacheRootCheck.EnsureLocalDatabase(databasePath);
        // Creates the parent folder, because SQLite creates a missing database file but not
        // missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        // Pooling is off, so each Open creates a fresh connection rather than reusing one.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
        _eventLog = eventLog;
        _windowsUser = $"{Environment.UserDomainName}\\{Environment.UserName}";
        _sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
        _machine = Environment.MachineName;
        _version = ProductInfo.Version;
        _retentionDays = retentionDays;
        // The multiplication is done in long so large limits do not overflow int; for example, 100
        // MB gives 104,857,600 bytes.
        _maxBytes = maxMB * 1024L * 1024L;
        // SingleReader matches the one writer loop, and SingleWriter is false because Write may be
        // called from many threads at once.
        _queue = Channel.CreateBounded<LogEntry>(
            new BoundedChannelOptions(QueueCapacity) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = false },
            _ => Interlocked.Increment(ref _dropped));
        // The schema must exist before the writer loop starts inserting rows.
        Initialize();
        _writer = Task.Run(WriteLoopAsync);
    }

    public void SetUpn(string? upn) => _upn = upn;

    public void UpdateRetention(int retentionDays, int maxMB)
    {
        _retentionDays = retentionDays;
        _maxBytes = maxMB * 1024L * 1024L;
        // Forces the next batch to apply the new limits instead of waiting out the hourly
        // interval.
        _nextMaintenance = DateTime.MinValue;
    }

    public void Write(LogEntry entry)
    {
        // Debug entries are discarded before queuing unless DebugEnabled is set.
        if (entry.Severity == LogSeverity.Debug && !DebugEnabled) return;
        // Only fields the caller left null are filled, so explicit values win. With DropOldest,
        // TryWrite does not block on a full queue; an evicted entry is counted by the channel
        // callback.
        _queue.Writer.TryWrite(entry with
        {
            WindowsUser = entry.WindowsUser ?? _windowsUser,
            Upn = entry.Upn ?? _upn,
            SessionId = entry.SessionId ?? _sessionId,
            MachineName = entry.MachineName ?? _machine,
            AgentVersion = entry.AgentVersion ?? _version
        });
    }

    public async Task FlushAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Polls every 20 ms until the queue is empty or the timeout passes. An empty queue can
        // still mean the loop holds a batch that is not yet committed, so the final 50 ms pause
        // gives it time to insert.
        while (_queue.Reader.Count > 0 && DateTime.UtcNow < deadline)
            await Task.Delay(20).ConfigureAwait(false);
        await Task.Delay(50).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer makes WaitToReadAsync return false once the remaining entries are
        // read, which ends the loop.
        _queue.Writer.TryComplete();
        // Waits at most 5 seconds; on timeout the loop keeps running in the background and
        // disposal returns anyway.
        try { await _writer.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (TimeoutException) { }
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var pragma = connection.CreateCommand();
        // Set on every new connection because busy_timeout applies per connection; a locked
        // database is retried for up to 5 seconds before the command fails.
        pragma.CommandText = "PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return connection;
    }

    private void Initialize()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // auto_vacuum before the first table, otherwise incremental vacuum is ignored.
        command.CommandText = """
PRAGMA auto_vacuum=INCREMENTAL; PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;CREATE TABLE IF NOT EXISTS schema_info (version INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS log (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    ts_utc          TEXT    NOT NULL,
    windows_user    TEXT,
    upn             TEXT,
    session_id      INTEGER,
    machine         TEXT,
    agent_version   TEXT,
    drive_letter    TEXT,
    target_url      TEXT,
    drive_id        TEXT,
    local_path      TEXT,
    process_name    TEXT,
    process_id      INTEGER,
    category        INTEGER NOT NULL,
    category_name   TEXT    NOT NULL,
    severity        INTEGER NOT NULL,
    severity_name   TEXT    NOT NULL,
    operation       TEXT    NOT NULL,
    item_id         TEXT,
    etag_before     TEXT,
    etag_after      TEXT,
    version_after   TEXT,
    save_pattern    TEXT,
    result          TEXT,
    duration_ms     INTEGER,
    error_code      TEXT,
    error_text      TEXT,
    message         TEXT,
    correlation_id  TEXT
);
CREATE INDEX IF NOT EXISTS ix_log_ts ON log(ts_utc);
CREATE INDEX IF NOT EXISTS ix_log_correlation ON log(correlation_id);
CREATE INDEX IF NOT EXISTS ix_log_category ON log(category, ts_utc);
""";
        command.ExecuteNonQuery();
        // Records schema version 1 only when the table is empty, so reopening an existing database
        // leaves its row untouched.
        command.CommandText = "SELECT COUNT(*) FROM schema_info";
        if (Convert.ToInt64(command.ExecuteScalar()) == 0)
        {
            command.CommandText = "INSERT INTO schema_info(version) VALUES (1)";
            command.ExecuteNonQuery();
        }
    }

    private async Task WriteLoopAsync()
    {
        var batch = new List<LogEntry>(BatchSize);
        // Suspends until entries arrive, and returns false only after the channel is completed and
        // drained.
        while (await _queue.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            batch.Clear();
            // Takes at most BatchSize entries that are already queued, without waiting for more to
            // arrive.
            while (batch.Count < BatchSize && _queue.Reader.TryRead(out var entry))
            {
                batch.Add(entry);
            }

            // Exchange reads and resets the count atomically, so drops that happen after this
            // point are reported with a later batch.
            var dropped = Interlocked.Exchange(ref _dropped, 0);
            // A synthetic warning, filled with the writer's own defaults, reports the number lost;
            // for example, 120 evictions yield one row stating 120.
            if (dropped > 0)
                batch.Add(new LogEntry
                {
                    Category = LogCategory.LogDropped, Severity = LogSeverity.Warning, Operation = "Protokoll",
                    Result = "Einträge verworfen", Message = $"{dropped} Protokolleinträge wurden wegen Überlastung verworfen.",
                    WindowsUser = _windowsUser, Upn = _upn, SessionId = _sessionId, MachineName = _machine, AgentVersion = _version
                });

            try
            {
                Insert(batch);
                // Maintenance runs only after a successful insert. If it throws, _nextMaintenance
                // is not advanced, so it is tried again after the next batch.
                if (DateTime.UtcNow >= _nextMaintenance)
                {
                    Maintenance();
                    _nextMaintenance = DateTime.UtcNow.AddHours(1);
                }
            }
            catch (Exception ex)
            {
                // Failures go to the Windows event log when one was supplied. The batch is not
                // retried, and the loop pauses 2 seconds before taking the next entries.
                _eventLog?.Write(EventIds.UnexpectedError, LogSeverity.Error, $"Protokolldatenbank nicht beschreibbar: {ex.Message}");
                await Task.Delay(2000).ConfigureAwait(false);
            }
        }
    }

    private void Insert(List<LogEntry> batch)
    {
        using var connection = Open();
        // All rows of a batch go into one transaction, so either the whole batch is committed or
        // none of it is.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO log (ts_utc, windows_user, upn, session_id, machine, agent_version, drive_letter, target_url, drive_id, local_path,
                 process_name, process_id, category, category_name, severity, severity_name, operation, item_id, etag_before,
                 etag_after, version_after, save_pattern, result, duration_ms, error_code, error_text, message, correlation_id)
VALUES ($ts, $user, $upn, $session, $machine, $version, $letter, $url, $drive, $path,
        $pname, $pid, $cat, $catname, $sev, $sevname, $op, $item, $etb,
        $eta, $ver, $pattern, $result, $dur, $ecode, $etext, $msg, $corr)
""";
        // Parameters are created once, and only their values are rebound for each entry, reusing
        // the same command for the whole batch.
        var parameters = new[] { "$ts", "$user", "$upn", "$session", "$machine", "$version", "$letter", "$url", "$drive", "$path",
            "$pname", "$pid", "$cat", "$catname", "$sev", "$sevname", "$op", "$item", "$etb", "$eta", "$ver", "$pattern",
            "$result", "$dur", "$ecode", "$etext", "$msg", "$corr" }.ToDictionary(n => n, n => command.Parameters.Add(new SqliteParameter { ParameterName = n }));
        foreach (var e in batch)
        {
            parameters["$ts"].Value = LogSchema.FormatTimestamp(e.TimestampUtc);
            // Null fields are stored as SQL NULL through DBNull.Value.
            parameters["$user"].Value = (object?)e.WindowsUser ?? DBNull.Value;
            parameters["$upn"].Value = (object?)e.Upn ?? DBNull.Value;
            parameters["$session"].Value = (object?)e.SessionId ?? DBNull.Value;
            parameters["$machine"].Value = (object?)e.MachineName ?? DBNull.Value;
            parameters["$version"].Value = (object?)e.AgentVersion ?? DBNull.Value;
            parameters["$letter"].Value = (object?)e.DriveLetter ?? DBNull.Value;
            parameters["$url"].Value = (object?)e.TargetUrl ?? DBNull.Value;
            parameters["$drive"].Value = (object?)e.DriveId ?? DBNull.Value;
            parameters["$path"].Value = (object?)e.LocalPath ?? DBNull.Value;
            parameters["$pname"].Value = (object?)e.ProcessName ?? DBNull.Value;
            parameters["$pid"].Value = (object?)e.ProcessId ?? DBNull.Value;
            // Category and severity are stored both as an integer and as a name, so queries can
            // filter numerically and read text directly.
            parameters["$cat"].Value = (int)e.Category;
            parameters["$catname"].Value = LogSchema.CategoryName(e.Category);
            parameters["$sev"].Value = (int)e.Severity;
            parameters["$sevname"].Value = LogSchema.SeverityName(e.Severity);
            parameters["$op"].Value = e.Operation;
            parameters["$item"].Value = (object?)e.ItemId ?? DBNull.Value;
            parameters["$etb"].Value = (object?)e.ETagBefore ?? DBNull.Value;
            parameters["$eta"].Value = (object?)e.ETagAfter ?? DBNull.Value;
            parameters["$ver"].Value = (object?)e.VersionAfter ?? DBNull.Value;
            parameters["$pattern"].Value = (object?)e.SavePattern ?? DBNull.Value;
            parameters["$result"].Value = (object?)e.Result ?? DBNull.Value;
            parameters["$dur"].Value = (object?)e.DurationMs ?? DBNull.Value;
            parameters["$ecode"].Value = (object?)e.ErrorCode ?? DBNull.Value;
            parameters["$etext"].Value = (object?)e.ErrorText ?? DBNull.Value;
            parameters["$msg"].Value = (object?)e.Message ?? DBNull.Value;
            // The D format writes the GUID as 32 hex digits separated by hyphens.
            parameters["$corr"].Value = (object?)e.CorrelationId?.ToString("D") ?? DBNull.Value;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    internal void Maintenance()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM log WHERE ts_utc < $cut";
        // First pass: deletes rows older than the retention window; with 30 days, the cutoff is
        // the current UTC time minus 30 days.
        command.Parameters.AddWithValue("$cut", LogSchema.FormatTimestamp(DateTime.UtcNow.AddDays(-_retentionDays)));
        var removed = command.ExecuteNonQuery();
        command.Parameters.Clear();
        // Second pass: while the measured size still exceeds the limit, up to 10 rounds each
        // delete the oldest rows by id.
        for (var attempt = 0; attempt < 10 && SizeBytes(connection) > _maxBytes; attempt++)
        {
            // Deletes a tenth of the rows but at least 1,000: 50,000 rows remove 5,000, while
            // 4,000 rows remove 1,000.
            command.CommandText = "DELETE FROM log WHERE id IN (SELECT id FROM log ORDER BY id LIMIT (SELECT MAX(COUNT(*) / 10, 1000) FROM log))";
            removed += command.ExecuteNonQuery();
            // Checkpointing the WAL and reclaiming free pages lowers the page count, so the next
            // size check sees the deletion.
            command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA incremental_vacuum;";
            command.ExecuteNonQuery();
        }

        if (removed > 0)
        {
            // Releases pages freed by the age deletion, which no vacuum has covered yet when no
            // size round ran.
            command.CommandText = "PRAGMA incremental_vacuum;";
            command.ExecuteNonQuery();
        }
    }

    // Bytes via page data.
    private static long SizeBytes(SqliteConnection connection)
    {
        using var size = connection.CreateCommand();
        // Counts only the main database file's pages; for example, 25,600 pages of 4,096 bytes
        // give 104,857,600.
        size.CommandText = "SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size()";
        return Convert.ToInt64(size.ExecuteScalar());
    }
}
