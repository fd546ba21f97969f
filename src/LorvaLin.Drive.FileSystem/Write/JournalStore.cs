/*
 * Persists each drive's pending node changes as rows in a SQLite file, keyed by scope and node
 * key, and reads them back as overlay nodes. InitializeFile creates the file, switches it to WAL
 * and runs Initialize, which migrates an older journal layout and adds later columns. After that,
 * each instance call opens its own pooled read-write connection through Open, so the file must
 * already exist. Writes go through Execute, which runs one statement in its own transaction and,
 * while ReadOnly is set, skips the statement and counts it instead. Bind and Load map node fields
 * to columns in both directions, and a staging store, when supplied, translates content references
 * on the way.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using LorvaLin.Drive.Core.Journal;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.Core.Telemetry;
using static LorvaLin.Drive.Core.Telemetry.Step;

namespace LorvaLin.Drive.FileSystem.Write;

/// <summary>
/// Write-behind journal: persistent record of node changes per mounted drive.
/// </summary>
public sealed class JournalStore
{
    /// <summary>
    /// Staging is optional; without it, staging file values are written and read back unchanged by
    /// Bind and Load.
    /// </summary>
    public JournalStore(string databasePath, StagingStore? staging = null)
    {
        DatabasePath = databasePath;
        Staging = staging;
    }

    // Eins-Kopien-Wächter deaktiviert Mutationen (die Datenbank liegt sonst
    // im gemeinsamen Cache und würde sonst von zwei Laufwerken beschrieben).
    public bool ReadOnly { get; init; }

    public string DatabasePath { get; }
    public StagingStore? Staging { get; }

    /// <summary>Schema version — inside the journal file, opens with migration.</summary>
    public const int SchemaVersion = 700;

    /// <summary>
    /// Counts writes skipped because ReadOnly was set; it is incremented with Interlocked so
    /// concurrent callers lose no counts.
    /// </summary>
    int _suppressed;
    public int SuppressedWrites => _suppressed;
    /// <summary>
    /// Returns true when the write must be skipped, counting it at that moment; Execute returns at
    /// once on true, so no connection is opened.
    /// </summary>
    private bool Suppress()
    {
        if (!ReadOnly) return false;
        Interlocked.Increment(ref _suppressed);
        return true;
    }

    /// <summary>
    /// Insert column order, 40 entries, matching the VALUES list in Upsert position by position,
    /// where $now fills both created_utc and updated_utc. The last four are not in CreateSql;
    /// Initialize adds them.
    /// </summary>
    const string Columns =
        "scope, node_key, drive_id, root_item_id, item_id, parent_item_id, name, is_folder, deleted, local_only, size, " +
        "node_created_utc, node_modified_utc, staging_file, content_version, etag_base, ctag_base, base_name, base_parent_id, " +
        "content_item_id, content_etag, step_type, state, local_path, drive_letter, target_url, label, payload, correlation_id, " +
        "save_pattern, last_change_utc, attempts, next_attempt_utc, last_error, created_utc, updated_utc, " +
        "upload_binding, upload_offset, content_location, content_host";

    /// <summary>
    /// Creates the journal schema. It is idempotent (CREATE IF NOT EXISTS).
    /// </summary>
    internal const string CreateSql = """
        CREATE TABLE IF NOT EXISTS journal (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            scope TEXT NOT NULL,
            node_key TEXT NOT NULL,
            drive_id TEXT NOT NULL,
            root_item_id TEXT NOT NULL,
            item_id TEXT NULL,
            parent_item_id TEXT NOT NULL,
            name TEXT NOT NULL,
            is_folder INTEGER NOT NULL,
            deleted INTEGER NOT NULL,
            local_only INTEGER NOT NULL,
            size INTEGER NOT NULL,
            node_created_utc TEXT NOT NULL,
            node_modified_utc TEXT NOT NULL,
            staging_file TEXT NULL,
            content_version INTEGER NOT NULL,
            etag_base TEXT NULL,
            ctag_base TEXT NULL,
            base_name TEXT NULL,
            base_parent_id TEXT NULL,
            content_item_id TEXT NULL,
            content_etag TEXT NULL,
            step_type INTEGER NOT NULL,
            state INTEGER NOT NULL,
            local_path TEXT NOT NULL,
            drive_letter TEXT NULL,
            target_url TEXT NULL,
            label TEXT NULL,
            payload TEXT NULL,
            correlation_id TEXT NOT NULL,
            save_pattern TEXT NULL,
            last_change_utc TEXT NOT NULL,
            attempts INTEGER NOT NULL,
            next_attempt_utc TEXT NULL,
            last_error TEXT NULL,
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL,
            UNIQUE (scope, node_key));
        CREATE INDEX IF NOT EXISTS ix_journal_scope ON journal (scope);
        CREATE TABLE IF NOT EXISTS backups (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            created_utc TEXT NOT NULL,
            drive_letter TEXT NULL,
            original_path TEXT NOT NULL,
            backup_path TEXT NOT NULL,
            reason TEXT NOT NULL,
            correlation_id TEXT NULL);
        """;

    /// <summary>
    /// Brings an open connection to the current layout, and every step checks before it changes
    /// anything, so repeated runs are harmless. The legacy check must come first: CREATE TABLE IF
    /// NOT EXISTS would otherwise leave an old journal table without node_key in place.
    /// </summary>
    public static void Initialize(SqliteConnection conn)
    {
        using (var probe = conn.CreateCommand())
        {
            probe.CommandText = "SELECT COUNT(*) FROM pragma_table_info('journal') WHERE name = 'node_key'";
            bool hasNodeKey = Convert.ToInt64(probe.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            probe.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'journal'";
            if (Convert.ToInt64(probe.ExecuteScalar(), CultureInfo.InvariantCulture) > 0 && !hasNodeKey)
            {
                // Alte Journal-Tabelle ohne node_key: leer → entfernen, sonst als
                // Altbestand beiseitelegen.
                probe.CommandText = "SELECT COUNT(*) FROM journal";
                long rows = Convert.ToInt64(probe.ExecuteScalar(), CultureInfo.InvariantCulture);
                // An empty old table is dropped, while one with rows is renamed to journal_v1 so
                // its rows stay in the file.
                probe.CommandText = rows == 0 ? "DROP TABLE journal" : "ALTER TABLE journal RENAME TO journal_v1";
                probe.ExecuteNonQuery();
            }
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = CreateSql;
        // Creates the journal table, its scope index and the backups table only where they are
        // missing.
        cmd.ExecuteNonQuery();
        // Spalte upload_binding nachrüsten.
        using var migrate = conn.CreateCommand();
        migrate.CommandText =
            "SELECT COUNT(*) FROM pragma_table_info('journal') WHERE name = 'upload_binding'";
        // CreateSql does not declare upload_binding or the three columns below, so on a newly
        // created file these ALTER statements run once, and on later runs the probes find the
        // columns and skip.
        if (Convert.ToInt64(migrate.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
        {
            migrate.CommandText = "ALTER TABLE journal ADD COLUMN upload_binding TEXT NULL";
            migrate.ExecuteNonQuery();
        }
        // Upload-Fortschritt + Verortung des Inhalts nachrüsten.
        foreach (var col in new[] { ("upload_offset", "INTEGER"), ("content_location", "TEXT"),
                ("content_host", "TEXT") })
        {
            // Each column is probed by name, with names and types taken from the fixed array in
            // the loop.
            migrate.CommandText =
                $"SELECT COUNT(*) FROM pragma_table_info('journal') WHERE name = '{col.Item1}'";
            if (Convert.ToInt64(migrate.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                // Added as nullable, so rows that existed before read NULL here; Load maps a NULL
                // offset to null.
                migrate.CommandText = $"ALTER TABLE journal ADD COLUMN {col.Item1} {col.Item2} NULL";
                migrate.ExecuteNonQuery();
            }
        }
        migrate.CommandText = "PRAGMA user_version";
        // user_version is raised to SchemaVersion only when lower; a higher stored value is left
        // as it is.
        if (Convert.ToInt64(migrate.ExecuteScalar(), CultureInfo.InvariantCulture) < SchemaVersion)
        {
            migrate.CommandText = $"PRAGMA user_version = {SchemaVersion}";
            migrate.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Must run before any instance method, because Open uses ReadWrite mode and cannot create the
    /// file. This method opens with ReadWriteCreate and without pooling, so the connection is
    /// really closed on dispose. WAL mode is recorded in the database file itself, so later
    /// connections keep it.
    /// </summary>
    public static void InitializeFile(string databasePath)
    {
        CacheRootCheck.EnsureLocalDatabase(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 30
        };
        using var conn = new SqliteConnection(builder.ToString());
        conn.Open();
        using (var wal = conn.CreateCommand())
        {
            wal.CommandText = "PRAGMA journal_mode=WAL;";
            wal.ExecuteNonQuery();
        }
        Initialize(conn);
    }

    /// <summary>
    /// Opens an existing file only, with pooling on. synchronous is a per-connection setting, so it
    /// is set to FULL on every open; the caller owns and disposes the returned connection.
    /// </summary>
    private SqliteConnection Open()
    {
        CacheRootCheck.EnsureLocalDatabase(DatabasePath);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = true,
            DefaultTimeout = 30
        };
        var conn = new SqliteConnection(builder.ToString());
        conn.Open();
        using var pragma = conn.CreateCommand();
        pragma.CommandText = "PRAGMA synchronous=FULL;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// prepare sets the text and parameters of a single statement, which runs inside its own
    /// transaction. If prepare, the statement or the commit throws, the transaction is disposed
    /// without a commit, so nothing is written, and the timing steps are not ended. The commit is
    /// timed separately from the whole call, and the optional test delay sleeps just before it.
    /// </summary>
    private void Execute(Action<SqliteCommand> prepare)
    {
        if (Suppress()) return;
        var tSql = Steps.Start();
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        prepare(cmd);
        cmd.ExecuteNonQuery();
        var tCommit = Steps.Start();
        if (TestDelays.SqliteCommitMs > 0) Thread.Sleep(TestDelays.SqliteCommitMs);
        tx.Commit();
        Steps.End(SqliteCommit, ref tCommit);
        Steps.End(SqliteJournal, ref tSql);
    }
    /// <summary>
    /// Reads without a transaction and without a ReadOnly check; Load and Scopes make that check
    /// before calling.
    /// </summary>
    private T Query<T>(Func<SqliteConnection, T> read)
    {
        var t = Steps.Start();
        using var conn = Open();
        var r = read(conn);
        Steps.End(SqliteQuery, ref t);
        return r;
    }

    /// <summary>
    /// Converts to UTC and formats as round-trip "O" text; a value of Unspecified kind is treated
    /// as local by ToUniversalTime. ParseIso reads this text back as a UTC DateTime.
    /// </summary>
    private static string Iso(DateTime d) => d.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    private static DateTime ParseIso(string s) =>
        DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// The order of checks decides the step. Deleted wins over all else; a folder without a remote
    /// id is CreateFolder; a node with a remote id but no staging file is SetMetadata; all others
    /// are Upload. For example, a new file with no remote id and a staging file gives Upload, and
    /// an existing folder with a remote id gives SetMetadata.
    /// </summary>
    private static JournalStepType StepOf(OverlayNode n) =>
        n.Deleted ? JournalStepType.Delete :
        n.RemoteId is null && n.IsFolder ? JournalStepType.CreateFolder :
        n.StagingFile is null && n.RemoteId is not null ? JournalStepType.SetMetadata :
        JournalStepType.Upload;

    /// <summary>
    /// Inserts a row or updates the one with the same scope and node key. On conflict, drive_id,
    /// root_item_id, is_folder, drive_letter, target_url, label and created_utc keep their values
    /// from the first insert.
    /// </summary>
    public void Upsert(JournalContext ctx, OverlayNode n)
    {
        Execute(cmd =>
        {
            cmd.CommandText =
                $"INSERT INTO journal ({Columns}) VALUES ($scope, $key, $drive, $root, $item, $parent, $name, $folder, $deleted, $localOnly, $size, $created, $modified,\n" +
                "    $staging, $cv, $etag, $ctag, $bname, $bparent, $citem, $cetag, $step, $state, $path, $letter, $url, $label, $payload, $corr, $pattern, $change,\n" +
                "    $attempts, $next, $error, $now, $now, $binding, $offset, $location, $host)\n" +
                "ON CONFLICT (scope, node_key) DO UPDATE SET item_id = $item, parent_item_id = $parent, name = $name, deleted = $deleted, local_only = $localOnly,\n" +
                "    size = $size, node_created_utc = $created, node_modified_utc = $modified, staging_file = $staging, content_version = $cv, etag_base = $etag,\n" +
                "    ctag_base = $ctag, base_name = $bname, base_parent_id = $bparent, content_item_id = $citem, content_etag = $cetag, step_type = $step, state = $state,\n" +
                "    local_path = $path, payload = $payload, correlation_id = $corr, save_pattern = $pattern, last_change_utc = $change, attempts = $attempts,\n" +
                "    next_attempt_utc = $next, last_error = $error, updated_utc = $now, upload_binding = $binding, upload_offset = $offset,\n" +
                "    content_location = $location, content_host = $host";
            Bind(cmd, ctx, n);
        });
    }

    /// <summary>
    /// Fills every parameter named in Upsert; null values are sent as DBNull so the nullable
    /// columns store NULL.
    /// </summary>
    private void Bind(SqliteCommand cmd, JournalContext ctx, OverlayNode n)
    {
        cmd.Parameters.AddWithValue("$scope", ctx.Scope);
        cmd.Parameters.AddWithValue("$key", n.Key);
        cmd.Parameters.AddWithValue("$drive", ctx.DriveId);
        cmd.Parameters.AddWithValue("$root", ctx.RootItemId);
        cmd.Parameters.AddWithValue("$item", (object?)n.RemoteId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$parent", n.ParentKey);
        cmd.Parameters.AddWithValue("$name", n.Name);
        cmd.Parameters.AddWithValue("$folder", n.IsFolder ? 1 : 0);
        cmd.Parameters.AddWithValue("$deleted", n.Deleted ? 1 : 0);
        cmd.Parameters.AddWithValue("$localOnly", n.LocalOnly ? 1 : 0);
        cmd.Parameters.AddWithValue("$size", n.Size);
        cmd.Parameters.AddWithValue("$created", Iso(n.CreatedUtc));
        cmd.Parameters.AddWithValue("$modified", Iso(n.ModifiedUtc));
        // Inhalt: Schlüssel + Verortung trennen.
        string? file, location, host;
        // With a staging store, the staging key is split by ToJournal into file, location and
        // host; without one, the raw value is stored with no location or host.
        if (n.StagingFile is { } sk && Staging is not null)
            (file, location, host) = Staging.ToJournal(sk);
        else
            (file, location, host) = (n.StagingFile, null, null);
        // When content is staged but no location resulted, the node's ContentHost is written so
        // that a host read from content_host by Load is kept rather than cleared.
        if (n.StagingFile is not null && location is null && n.ContentHost is not null)
            host = n.ContentHost;
        cmd.Parameters.AddWithValue("$staging", (object?)file ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$location", (object?)location ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$host", (object?)host ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cv", n.ContentVersion);
        cmd.Parameters.AddWithValue("$etag", (object?)n.BaseETag ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ctag", (object?)n.BaseCTag ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$bname", (object?)n.BaseName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$bparent", (object?)n.BaseParentId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$citem", (object?)n.ContentItemId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cetag", (object?)n.ContentETag ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$step", (int)StepOf(n));
        // A local-only node without a remote id is LocalOnly; otherwise any last error means
        // Failed, else Pending. For example, LocalOnly set with a remote id and no error gives
        // Pending.
        cmd.Parameters.AddWithValue("$state",
            n.LocalOnly && n.RemoteId is null ? (int)JournalState.LocalOnly :
            n.LastError is not null ? (int)JournalState.Failed :
            (int)JournalState.Pending);
        // local_path is NOT NULL, so the name stands in when no local path is known.
        cmd.Parameters.AddWithValue("$path", n.LocalPath ?? n.Name);
        cmd.Parameters.AddWithValue("$letter", ctx.DriveLetter);
        cmd.Parameters.AddWithValue("$url", ctx.TargetUrl);
        cmd.Parameters.AddWithValue("$label", ctx.Label);
        // The upload session URL goes into the payload column, and Load reads it back from there.
        cmd.Parameters.AddWithValue("$payload", (object?)n.UploadSessionUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$binding", (object?)n.UploadSessionBinding ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$offset", (object?)n.UploadSessionOffset ?? DBNull.Value);
        // Stored as text; Load parses it and substitutes a new Guid when the text cannot be
        // parsed.
        cmd.Parameters.AddWithValue("$corr", n.CorrelationId.ToString());
        cmd.Parameters.AddWithValue("$pattern", (object?)n.SavePattern ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$change", Iso(n.LastChangeUtc));
        cmd.Parameters.AddWithValue("$attempts", n.Attempts);
        cmd.Parameters.AddWithValue("$next", n.NextAttemptUtc is { } next ? Iso(next) : DBNull.Value);
        cmd.Parameters.AddWithValue("$error", (object?)n.LastError ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$now", Iso(DateTime.UtcNow));
    }

    /// <summary>
    /// Removes the row for one node; a missing row affects zero rows and raises no error. It is
    /// skipped and counted while ReadOnly is set.
    /// </summary>
    public void Delete(string scope, string key) =>
        Execute(cmd =>
        {
            cmd.CommandText = "DELETE FROM journal WHERE scope = $scope AND node_key = $key";
            cmd.Parameters.AddWithValue("$scope", scope);
            cmd.Parameters.AddWithValue("$key", key);
        });

    /// <summary>
    /// Returns the scope's nodes in insertion order by id. While ReadOnly is set, it returns an
    /// empty list without opening the database.
    /// </summary>
    public List<OverlayNode> Load(string scope)
    {
        if (ReadOnly) return [];
        return Query(conn =>
        {
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT node_key, item_id, parent_item_id, name, is_folder, deleted, local_only, size, node_created_utc, node_modified_utc, " +
            "staging_file, content_version, etag_base, ctag_base, base_name, base_parent_id, content_item_id, content_etag, " +
            "local_path, payload, correlation_id, save_pattern, last_change_utc, attempts, next_attempt_utc, last_error, " +
            "upload_binding, upload_offset, content_location, content_host " +
            "FROM journal WHERE scope = $scope ORDER BY id";
        cmd.Parameters.AddWithValue("$scope", scope);
        using var r = cmd.ExecuteReader();
        var list = new List<OverlayNode>();
        while (r.Read())
        {
            // Column indexes follow the SELECT list: 10 is staging_file, 28 is content_location
            // and 29 is content_host.
            string? rawStaging = Str(r, 10);
            string? file, elsewhereHost;
            bool unreachable;
            if (rawStaging is not null && Staging is not null)
            {
                // Resolve receives the raw key with the stored location and host, and returns the
                // file, a host for content held elsewhere, and an unreachable flag.
                var res = Staging.Resolve(rawStaging, Str(r, 28), Str(r, 29));
                (file, elsewhereHost, unreachable) = res;
            }
            else
            {
                file = Str(r, 10);
                elsewhereHost = null;
                unreachable = false;
            }
                // Speicherort nicht erreichbar: der Eintrag bleibt erhalten
                // und wird nicht still weggeworfen.
                if (unreachable) elsewhereHost = "einem nicht erreichbaren Speicherort";
            // An unreachable entry keeps its row and carries ContentUnreachable, with
            // ElsewhereHost replaced above by a fixed descriptive text. A NULL next_attempt_utc or
            // upload_offset becomes null.
            list.Add(new OverlayNode
            {
                Key = r.GetString(0),
                RemoteId = Str(r, 1),
                ParentKey = r.GetString(2),
                Name = r.GetString(3),
                IsFolder = r.GetInt64(4) == 1,
                Deleted = r.GetInt64(5) == 1,
                LocalOnly = r.GetInt64(6) == 1,
                Size = r.GetInt64(7),
                CreatedUtc = ParseIso(r.GetString(8)),
                ModifiedUtc = ParseIso(r.GetString(9)),
                StagingFile = file,
                ContentVersion = r.GetInt64(11),
                BaseETag = Str(r, 12),
                BaseCTag = Str(r, 13),
                BaseName = Str(r, 14),
                BaseParentId = Str(r, 15),
                ContentItemId = Str(r, 16),
                ContentETag = Str(r, 17),
                LocalPath = Str(r, 18),
                UploadSessionUrl = Str(r, 19),
                CorrelationId = Guid.TryParse(Str(r, 20), out var g) ? g : Guid.NewGuid(),
                SavePattern = Str(r, 21),
                LastChangeUtc = ParseIso(r.GetString(22)),
                Attempts = (int)r.GetInt64(23),
                NextAttemptUtc = Str(r, 24) is { } na ? ParseIso(na) : null,
                LastError = Str(r, 25),
                UploadSessionBinding = Str(r, 26),
                UploadSessionOffset = r.IsDBNull(27) ? null : r.GetInt64(27),
                ElsewhereHost = elsewhereHost,
                ContentHost = Str(r, 29),
                ContentUnreachable = unreachable
            });
        }
            return list;
        });
    }

    /// <summary>
    /// Yields one context per distinct scope, drive and root. MAX ignores NULL, so it picks a
    /// non-null letter, URL or label within the group when one exists; for example, rows with
    /// letters NULL and "X" give "X". A group with only NULLs gets "?" for the letter and empty
    /// text for the URL and label.
    /// </summary>
    public List<JournalContext> Scopes()
    {
        if (ReadOnly) return [];
        return Query(conn =>
        {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT scope, drive_id, root_item_id, MAX(drive_letter), MAX(target_url), MAX(label) FROM journal GROUP BY scope, drive_id, root_item_id";
        using var r = cmd.ExecuteReader();
        var list = new List<JournalContext>();
        while (r.Read())
            list.Add(new JournalContext(r.GetString(0), r.GetString(1), r.GetString(2),
                r.IsDBNull(3) ? "?" : r.GetString(3),
                r.IsDBNull(4) ? "" : r.GetString(4),
                r.IsDBNull(5) ? "" : r.GetString(5)));
            return list;
        });
    }

    /// <summary>
    /// Appends one backup record stamped with the current UTC time; a null drive letter is stored
    /// as NULL. It is skipped and counted while ReadOnly is set.
    /// </summary>
    public void AddBackup(string? driveLetter, string originalPath, string backupPath, string reason, Guid correlation) =>
        Execute(cmd =>
        {
            cmd.CommandText = "INSERT INTO backups (created_utc, drive_letter, original_path, backup_path, reason, correlation_id) VALUES ($t, $l, $o, $b, $r, $c)";
            cmd.Parameters.AddWithValue("$t", Iso(DateTime.UtcNow));
            cmd.Parameters.AddWithValue("$l", (object?)driveLetter ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$o", originalPath);
            cmd.Parameters.AddWithValue("$b", backupPath);
            cmd.Parameters.AddWithValue("$r", reason);
            cmd.Parameters.AddWithValue("$c", correlation.ToString());
        });

    /// <summary>
    /// Returns at most max records, newest first by id. It opens its own connection rather than
    /// using Query, so it is not timed and it reads even while ReadOnly is set. In SQLite, a zero
    /// limit returns no rows and a negative one returns all rows.
    /// </summary>
    public List<(DateTime Utc, string Original, string Backup, string Reason)> RecentBackups(int max)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT created_utc, original_path, backup_path, reason FROM backups ORDER BY id DESC LIMIT $max";
        cmd.Parameters.AddWithValue("$max", max);
        using var r = cmd.ExecuteReader();
        var list = new List<(DateTime, string, string, string)>();
        while (r.Read())
            list.Add((ParseIso(r.GetString(0)), r.GetString(1), r.GetString(2), r.GetString(3)));
        return list;
    }

    /// <summary>
    /// Maps null to DBNull, the same conversion Bind writes inline for each nullable parameter.
    /// </summary>
    internal static object Val(object? v) => v ?? DBNull.Value;
    /// <summary>
    /// Returns null for SQL NULL and the column's text otherwise.
    /// </summary>
    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
}
