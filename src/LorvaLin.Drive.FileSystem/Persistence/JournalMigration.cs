/*
 * Moves a non-portable install's legacy SQLite journal, and the staging files it references, into
 * the profile directory, leaving the legacy data untouched until the final step. Run backs up the
 * legacy journal into a ".neu" snapshot and copies each referenced staging file into the
 * StagingStore, checking each copy by hash. It then rewrites the snapshot's rows to the new paths
 * in one transaction, checks row counts and hashes, renames the legacy files, and moves or merges
 * the snapshot into place. The lists created and renamed record what a failure must undo, and the
 * catch block uses them. StepHook is called with a step name before each phase, so tests can abort
 * at any point.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.FileSystem.Persistence;

/// <summary>
/// Übernimmt das alte Journal in das neue Profil.
///
/// Kopieren, umschreiben und einsetzen laufen in dieser Reihenfolge:
///
///   1. Die Momentaufnahme entsteht mit einem SQLite-Backup. Die Quelle wird nur
///      gelesen; die Sicherung nimmt auch die noch nicht in die Hauptdatei
///      eingespielten Einträge des WAL mit.
///   2. Die Inhalte werden in das neue Ablageverzeichnis kopiert und ihre Summen
///      verglichen. Fehlende Inhalte werden gezählt; eine abweichende Summe bricht ab.
///   3. Erst danach werden die Pfade im Journal umgeschrieben – in einer einzigen
///      Transaktion.
///   4. Das alte Journal wird umbenannt (Endung <see cref="MigratedSuffix"/>) und das
///      neue eingesetzt.
///
/// Schlägt ein Schritt fehl, werden umbenannte Dateien zurückgelegt und die bisher
/// erzeugten Kopien wieder entfernt. Nach erfolgreicher Übernahme bleibt das alte
/// Journal neben der Marke als Sicherung liegen.
/// </summary>
public sealed class JournalMigration
{
    public const string MigratedSuffix = ".migriert-0.7";
    public const string MarkerFile = "MIGRIERT-NACH-0.7.txt";

    /// <summary>Test-Haken: wird vor jedem Schritt aufgerufen. Eine Ausnahme simuliert einen Abbruch.</summary>
    public Action<string>? StepHook { get; init; }

    /// <summary>
    /// True only when the layout is not portable, a legacy journal file exists, and that file
    /// resolves to a different path than the new journal.
    /// </summary>
    public static bool Needed(StorageLayout layout)
    {
        if (layout.Mode == StorageMode.Portable) return false;
        if (!File.Exists(layout.LegacyJournal)) return false;
        return !SamePath(layout.LegacyJournal, layout.JournalDatabase);
    }

    /// <summary>
    /// Full paths are compared case-insensitively, so "C:\A\journal.db" and "c:\a\.\journal.db"
    /// count as the same file.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns NothingToDo when Needed is false, a Result with Migrated true on success, or a
    /// Result carrying the message of an IO, access, SQLite or InvalidOperation exception; any
    /// other exception type propagates without cleanup.
    /// </summary>
    public Result Run(StorageLayout layout, StagingStore staging)
    {
        if (!Needed(layout)) return Result.NothingToDo;

        Directory.CreateDirectory(layout.ProfileRoot);

        // Both snapshots sit beside their final targets with ".neu" appended, so putting them in
        // place is a rename within one directory.
        var snapshot = layout.JournalDatabase + ".neu";
        var cacheSnapshot = layout.CacheDatabase + ".neu";
        var created = new List<string>();          // alles, was ein Abbruch vor dem Einsetzen löscht
        // Each pair is a legacy path and its renamed path; a failure undoes them in reverse order.
        var renamed = new List<(string From, string To)>();

        try
        {
            // Leftovers from an aborted earlier run are removed first, so Backup starts from a
            // fresh file.
            Delete(snapshot);
            Delete(cacheSnapshot);

            Step("momentaufnahme");
            Backup(layout.LegacyJournal, snapshot);
            // Initialize runs against the snapshot, never the legacy journal, which Backup opens
            // read-only.
            using (var work = Open(snapshot))
                JournalStore.Initialize(work);           // bringt Spalten und Migrationstabelle mit

            Step("kopieren");
            var rows = ReadRows(snapshot);
            var moves = new List<(long Id, string NewStaging, string? ContentLocation, string? ContentHost)>();
            var contentSums = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            long bytes = 0;
            int missing = 0;

            foreach (var (id, staging_file) in rows)
            {
                // A row with no staging file has nothing to copy. A relative or vanished path is
                // counted in missing, and because no move is recorded for it, that row keeps its
                // old staging_file value.
                if (staging_file is null) continue;

                if (!Path.IsPathRooted(staging_file)) { missing++; continue; }
                if (!File.Exists(staging_file))
                {
                    missing++;
                    continue;
                }

                var sum = Sha256(staging_file);
                // The parent folder name becomes the subdirectory, so "C:\old\write\abc\x.bin"
                // goes to subdir "abc". On a name collision, a dash and eight hex characters from
                // a new GUID are inserted before the extension, as in "x-1a2b3c4d.bin".
                var subdir = Path.GetFileName(Path.GetDirectoryName(staging_file)) ?? "alt";
                var target = staging.NewPath(subdir, Path.GetFileName(staging_file));
                if (File.Exists(target))
                    target = staging.NewPath(subdir, Path.GetFileNameWithoutExtension(staging_file) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + Path.GetExtension(staging_file));

                // Copying to ".tmp" and then renaming means the final name never points at a
                // half-written file; created always tracks whichever name currently exists, so
                // cleanup deletes the right one.
                File.Copy(staging_file, target + ".tmp", overwrite: true);
                created.Add(target + ".tmp");
                File.Move(target + ".tmp", target);
                created.Remove(target + ".tmp");
                created.Add(target);

                // A hash mismatch aborts the whole migration, unlike a missing source, which is
                // only counted.
                if (Sha256(target) != sum)
                    throw new IOException("Prüfsumme der Kopie weicht ab: " + staging_file);

                // Hashes are kept per target so the check phase can confirm every copy is still
                // present and unchanged before any legacy file is renamed.
                contentSums[target] = sum;
                bytes += new FileInfo(target).Length;

                // ToJournal turns the new path into the values stored in staging_file,
                // content_location and content_host.
                var (journalPath, location, host) = staging.ToJournal(target);
                moves.Add((id, journalPath, location, host));
            }

            Step("umschreiben");
            using (var work = Open(snapshot))
            {
                // All updates and drops share one transaction, so an id that matches no row throws
                // before Commit and the snapshot keeps none of the rewrites.
                using var tx = work.BeginTransaction();
                foreach (var (id, newStaging, location, host) in moves)
                {
                    using var cmd = work.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        "UPDATE journal SET staging_file = $v, content_location = $l, content_host = $h WHERE id = $id";
                    cmd.Parameters.AddWithValue("$v", newStaging);
                    cmd.Parameters.AddWithValue("$l", (object?)location ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$h", (object?)host ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$id", id);
                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException($"Journalzeile {id} nicht gefunden.");
                }
                // These tables are dropped from the journal snapshot only; the cache snapshot
                // below is a separate backup of the legacy file and keeps them.
                foreach (var table in new[] { "items", "scope_state", "read_cache", "team_drives" })
                {
                    using var cmd = work.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = $"DROP TABLE IF EXISTS {table}";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }

            Step("prüfen");
            // The legacy journal still holds the original row count, and the snapshot must match
            // it exactly. For example, 120 legacy rows against 119 snapshot rows aborts before
            // anything is renamed.
            var after = CountRows(layout.LegacyJournal);
            var check = ReadRows(snapshot);
            if (check.Count != after) throw new InvalidOperationException($"Journal der Übernahme hat {check.Count} statt {after} Einträge.");

            // A JournalStore is built over the snapshot so that Scopes below reads it the way the
            // application will.
            var step = new JournalStore(snapshot, staging);
            foreach (var (p, sum) in contentSums)
            {
                if (!File.Exists(p) || Sha256(p) != sum) throw new IOException("Übernommener Inhalt fehlt oder weicht ab: " + p);
            }
            step.Scopes();      // ließe sich die Datei nicht lesen, hielte die Übernahme hier an

            // Der Zwischenpuffer entsteht am neuen Ort aus dem alten Journal, ohne dessen Einträge.
            if (!File.Exists(layout.CacheDatabase))
            {
                // An existing cache database is left untouched; in that case cacheSnapshot is
                // never created, and the later move of it is skipped.
                Backup(layout.LegacyJournal, cacheSnapshot);
                using var work = Open(cacheSnapshot);
                using var c = work.CreateCommand();
                c.CommandText = "DELETE FROM journal; DELETE FROM backups;";
                c.ExecuteNonQuery();
            }

            Step("markieren");
            SqliteConnection.ClearAllPools();       // die Umbenennung soll eine geschlossene Datei treffen
            // The main file and its "-wal" and "-shm" companions are each renamed;
            // "journal.db-wal" becomes "journal.db.migriert-0.7-wal". An existing target is
            // deleted first so that File.Move does not fail.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                var src = layout.LegacyJournal + suffix;
                if (!File.Exists(src)) continue;
                var dst = src.Replace("journal.db", "journal.db" + MigratedSuffix, StringComparison.OrdinalIgnoreCase);
                Delete(dst);
                File.Move(src, dst);
                renamed.Add((src, dst));
            }

            Step("einsetzen");
            // Ein bereits vorhandenes neues Journal nimmt die Einträge der Übernahme auf.
            if (File.Exists(layout.JournalDatabase))
                Merge(snapshot, layout.JournalDatabase);
            else
                File.Move(snapshot, layout.JournalDatabase);
            created.Clear();        // das eingesetzte Journal verweist auf die Kopien
            renamed.Clear();

            // Both undo lists have been cleared by now, so a failure past this point no longer
            // restores legacy files or deletes copies.
            if (File.Exists(cacheSnapshot) && !File.Exists(layout.CacheDatabase))
                File.Move(cacheSnapshot, layout.CacheDatabase);
            Delete(snapshot);
            Delete(cacheSnapshot);

            // The marker is written to HostRoot, not ProfileRoot, and records the entry count, the
            // content count and bytes, which is the summed length of the copied targets.
            var marker = Path.Combine(layout.HostRoot, MarkerFile);
            File.WriteAllText(marker,
                $"Journal und ungesendete Inhalte übernommen nach {layout.ProfileRoot} am {DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)} " +
                $"(Host {staging.HostName}): {after} Einträge, {moves.Count} Inhalte, {bytes:N0} Bytes. " +
                $"Die alten Dateien bleiben unverändert erhalten (journal.db{MigratedSuffix}, write\\).\r\n");

            // Entries is the legacy row count cast to int; MissingContents counts the rows whose
            // staging file was relative or absent.
            return new Result(true, (int)after, moves.Count, bytes, missing, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException or InvalidOperationException)
        {
            // Pools are cleared so that no open handle blocks moving renamed files back or
            // deleting the snapshots.
            SqliteConnection.ClearAllPools();

            // Umbenannte Dateien des alten Bestands werden zurückgelegt.
            foreach (var (from, to) in renamed.AsEnumerable().Reverse())
            {
                // A file is moved back only if its original name is free and the renamed file
                // exists. An IOException is swallowed so the remaining files and copies are still
                // handled.
                try { if (!File.Exists(from) && File.Exists(to)) File.Move(to, from); } catch (IOException) { }
            }
            // Kopien geschaffener Inhalte sind am alten Bestand nicht beteiligt.
            foreach (var path in created) Delete(path);
            Delete(snapshot);
            Delete(cacheSnapshot);
            // Counts are zero on failure, and Error holds the exception message, which makes
            // Failed true.
            return new Result(false, 0, 0, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// With no hook set, the steps run without any callback.
    /// </summary>
    private void Step(string name) => StepHook?.Invoke(name);

    /// <summary>
    /// Every writable open first goes through CacheRootCheck.EnsureLocalDatabase. Pooling is off,
    /// so disposing a connection releases the file, and commands get a 30-second default timeout.
    /// </summary>
    private static SqliteConnection Open(string path, SqliteOpenMode mode = SqliteOpenMode.ReadWrite)
    {
        if (mode != SqliteOpenMode.ReadOnly)
            CacheRootCheck.EnsureLocalDatabase(path);
        var b = new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false, DefaultTimeout = 30 };
        var c = new SqliteConnection(b.ToString());
        c.Open();
        return c;
    }

    /// <summary>
    /// Copies the whole source through SQLite's online backup, then switches the copy to
    /// rollback-journal mode so it stands as a single file.
    /// </summary>
    private static void Backup(string source, string target)
    {
        using var s = Open(source, SqliteOpenMode.ReadOnly);
        using var t = Open(target, SqliteOpenMode.ReadWriteCreate);
        s.BackupDatabase(t);
        using var cmd = t.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=DELETE;";   // Kopie ist eine abgeschlossene Datei, zum Weitergeben
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns every journal id with its staging_file, in id order, with null where the column is
    /// NULL.
    /// </summary>
    private static List<(long Id, string? StagingFile)> ReadRows(string db)
    {
        using var c = Open(db, SqliteOpenMode.ReadOnly);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, staging_file FROM journal ORDER BY id";
        using var r = cmd.ExecuteReader();
        var rows = new List<(long, string?)>();
        while (r.Read()) rows.Add((r.GetInt64(0), r.IsDBNull(1) ? null : r.GetString(1)));
        return rows;
    }

    /// <summary>
    /// Counts rows through a read-only connection, so it can run against the legacy journal without
    /// changing it.
    /// </summary>
    private static long CountRows(string db)
    {
        using var c = Open(db, SqliteOpenMode.ReadOnly);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM journal";
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Nimmt die Einträge des alten Journals in ein bereits vorhandenes neues auf.</summary>
    private static void Merge(string snapshot, string journal)
    {
        // Opens the existing journal, brings its schema up to date, and attaches the snapshot as
        // "alt" so both can be queried on one connection.
        using var c = Open(journal);
        JournalStore.Initialize(c);

        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "ATTACH DATABASE $p AS alt";
            cmd.Parameters.AddWithValue("$p", snapshot);
            cmd.ExecuteNonQuery();
        }
        using var tx = c.BeginTransaction();
        // Ein Kollisionsfall führt nicht zu einem Verlust: der Aufruf bricht ab.
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
                "SELECT COUNT(*) FROM alt.journal a JOIN main.journal m " +
                "ON a.scope = m.scope AND a.node_key = m.node_key";
            // A row whose scope and node_key appear in both journals throws before any insert. The
            // uncommitted transaction is then disposed, and Run's catch block moves the renamed
            // legacy files back.
            if (Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                throw new InvalidOperationException("Dieselben Elemente stehen im alten und im neuen Journal; die Übernahme braucht eine Entscheidung des Administrators (Teil F).");
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // id is not in the column list, so the existing journal assigns ids to the inserted
            // rows, which arrive in the snapshot's id order; backups rows are likewise copied
            // without their id.
            const string cols =
                "scope, node_key, drive_id, root_item_id, item_id, parent_item_id, name, is_folder, deleted, local_only, size, node_created_utc, node_modified_utc," +
                " staging_file, content_version, etag_base, ctag_base, base_name, base_parent_id, content_item_id, content_etag," +
                " step_type, state, local_path, drive_letter, target_url, label, payload, correlation_id, save_pattern," +
                " last_change_utc, attempts, next_attempt_utc, last_error, created_utc, updated_utc, upload_binding, upload_offset," +
                " content_location, content_host";
            cmd.CommandText =
                $"INSERT INTO main.journal ({cols}) SELECT {cols} FROM alt.journal ORDER BY id; " +
                "INSERT INTO main.backups (created_utc, drive_letter, original_path, backup_path, reason, correlation_id) " +
                "SELECT created_utc, drive_letter, original_path, backup_path, reason, correlation_id FROM alt.backups;";
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        // Detach runs only after Commit, once the attached file is no longer part of an open
        // transaction.
        using var d = c.CreateCommand();
        d.CommandText = "DETACH DATABASE alt";
        d.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the SHA-256 of the file content as upper-case hex, so the string comparisons in Run
    /// see equal content as equal strings.
    /// </summary>
    private static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    /// <summary>
    /// Best-effort delete: a file that is locked or protected stays in place, and no error is
    /// raised.
    /// </summary>
    private static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Migrated and Failed are independent. NothingToDo has both false, a success has Migrated
    /// true, and a failure has Error set.
    /// </summary>
    public sealed record Result(bool Migrated, int Entries, int Contents, long Bytes, int MissingContents, string? Error)
    {
        public static readonly Result NothingToDo = new(false, 0, 0, 0, 0, null);

        public bool Failed => Error is not null;
    }
}
