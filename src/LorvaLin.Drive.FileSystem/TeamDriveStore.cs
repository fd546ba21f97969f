/*
 * Caches in a local SQLite table where each group's drive lives (drive and root item ids, web and
 * site URLs, optional list id and drive name), keyed by group id and stamped with the UTC time of
 * saving. Get, Save and Remove each open their own connection through Open, run one parameterized
 * statement and dispose it again. Open does not run CreateSql, so the table is expected to exist
 * already.
 */
using System.Globalization;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Storage;
using Microsoft.Data.Sqlite;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Lokaler Zwischenspeicher: wo das Laufwerk einer Microsoft-365-Gruppe liegt.
/// Einträge älter als <see cref="MaxAge"/> gelten als nicht vorhanden.
/// </summary>
public sealed class TeamDriveStore
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    private readonly string _databasePath;

    internal const string CreateSql = @"CREATE TABLE IF NOT EXISTS team_drives (
    group_id TEXT NOT NULL PRIMARY KEY,
    drive_id TEXT NOT NULL,
    root_item_id TEXT NOT NULL,
    web_url TEXT NOT NULL,
    site_url TEXT NOT NULL,
    list_id TEXT NULL,
    drive_name TEXT NULL,
    resolved_utc TEXT NOT NULL)";

    public TeamDriveStore(string databasePath) => _databasePath = databasePath;

    public RemoteTarget? Get(string groupId)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT drive_id, root_item_id, web_url, site_url, list_id, drive_name, resolved_utc FROM team_drives WHERE group_id = $g";
        cmd.Parameters.AddWithValue("$g", groupId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // Save writes this column as a round-trip "O" string; both styles give a UTC DateTime, so
        // subtracting it from UtcNow is consistent. A row saved 8 days ago gives 8 > 7 days and
        // returns null; exactly 7 days is not greater and is still returned. Stale rows are not
        // deleted here.
        var when = DateTime.Parse(r.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        if (DateTime.UtcNow - when > MaxAge) return null;
        return new RemoteTarget {
            DriveId = r.GetString(0), RootItemId = r.GetString(1), WebUrl = r.GetString(2),
            SiteUrl = r.GetString(3), ListId = r.IsDBNull(4) ? null : r.GetString(4),
            DriveName = r.IsDBNull(5) ? null : r.GetString(5) };
    }

    public void Save(string groupId, RemoteTarget t)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        // group_id is the primary key, so saving the same group again replaces its row and
        // restarts its age.
        cmd.CommandText = @"INSERT OR REPLACE INTO team_drives (group_id, drive_id, root_item_id, web_url, site_url, list_id, drive_name, resolved_utc)
VALUES ($g, $d, $r, $w, $s, $l, $n, $t)";
        cmd.Parameters.AddWithValue("$g", groupId);
        cmd.Parameters.AddWithValue("$d", t.DriveId);
        cmd.Parameters.AddWithValue("$r", t.RootItemId);
        cmd.Parameters.AddWithValue("$w", t.WebUrl);
        cmd.Parameters.AddWithValue("$s", t.SiteUrl);
        // Missing optional values are stored as SQL NULL, matching the nullable columns; Get turns
        // them back into null with IsDBNull.
        cmd.Parameters.AddWithValue("$l", (object?)t.ListId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$n", (object?)t.DriveName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Entfernt den Eintrag einer Gruppe.</summary>
    public void Remove(string groupId)
    {
        using var con = Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM team_drives WHERE group_id = $g";
        cmd.Parameters.AddWithValue("$g", groupId);
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        CacheRootCheck.EnsureLocalDatabase(_databasePath);
        // With pooling off, disposing the connection in each caller releases the file. Commands
        // may wait up to 30 seconds.
        var con = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath, Mode = SqliteOpenMode.ReadWrite,
            Pooling = false, DefaultTimeout = 30 }.ToString());
        con.Open();
        return con;
    }
}
