/*
 * Opens and prepares the local SQLite cache database through Entity Framework Core. It maps three
 * tables: items keyed by scope, per-scope state, and read-cache entries. Open builds a context for
 * an existing or new file. Initialize must run first to create the schema and switch the database
 * to WAL mode. It also adds the journal and team_drives tables, adds local_path to older
 * read_cache tables and indexes items by drive and item.
 */
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.FileSystem.Write;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace LorvaLin.Drive.FileSystem.Persistence;

public sealed class CacheDbContext : DbContext
{
    public CacheDbContext(DbContextOptions<CacheDbContext> options) : base(options) { }

    public DbSet<ItemEntity> Items => Set<ItemEntity>();
    public DbSet<ScopeStateEntity> ScopeStates => Set<ScopeStateEntity>();
    public DbSet<ReadCacheEntity> ReadCache => Set<ReadCacheEntity>();

    /// <summary>
    /// Each call returns a new context that the caller owns and must dispose; the path is passed to
    /// CacheRootCheck.EnsureLocalDatabase before any connection string is built.
    /// </summary>
    public static CacheDbContext Open(string databasePath)
    {
        CacheRootCheck.EnsureLocalDatabase(databasePath);

        // ReadWriteCreate creates the file if it is missing, but not its folder. With pooling off,
        // disposing the context releases the file handle at once. DefaultTimeout is 30 seconds per
        // command.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 30,
        };

        // The step interceptor is a single shared instance attached to every context this method
        // creates.
        var opts = new DbContextOptionsBuilder<CacheDbContext>()
            .UseSqlite(builder.ToString())
            .AddInterceptors(SqliteStepInterceptor.Instance)
            .Options;
        return new CacheDbContext(opts);
    }

    public static void Initialize(string databasePath)
    {
        // This must come before Open, because SQLite cannot create the file inside a missing
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        using var ctx = Open(databasePath);
        // EnsureCreated builds tables from the model only when the database has none, so it never
        // alters tables that already exist; the column check below covers that case.
        ctx.Database.EnsureCreated();
        // The journal mode is stored in the database file, so later connections also use WAL.
        ctx.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
        // Create the journal tables on the shared connection.
        var conn = (SqliteConnection)ctx.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
        JournalStore.Initialize(conn);

        ctx.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS team_drives (
                group_id TEXT NOT NULL PRIMARY KEY,
                drive_id TEXT NOT NULL,
                root_item_id TEXT NOT NULL,
                web_url TEXT NOT NULL,
                site_url TEXT NOT NULL,
                list_id TEXT NULL,
                drive_name TEXT NULL,
                resolved_utc TEXT NOT NULL)
            """);
        // Databases created before shared-file content caching lack the
        // local_path column on read_cache. Add it once.
        var hasLocalPath = false;
        using (var pragma = conn.CreateCommand())
        {
            pragma.CommandText =
                "SELECT COUNT(*) FROM pragma_table_info('read_cache') WHERE name = 'local_path'";
            // SQLite returns the count as a 64-bit integer. An old table gives 0 and gets the
            // column added. A table just created from the model already has local_path, gives 1
            // and is skipped.
            hasLocalPath = Convert.ToInt32(
                pragma.ExecuteScalar(),
                System.Globalization.CultureInfo.InvariantCulture) > 0;
        }
        if (!hasLocalPath)
        {
            ctx.Database.ExecuteSqlRaw(
                "ALTER TABLE read_cache ADD COLUMN local_path TEXT NULL");
        }

        // Index the items cache by (drive_id, item_id) so lookups by drive
        // and item avoid a table scan.
        ctx.Database.ExecuteSqlRaw(
            "CREATE INDEX IF NOT EXISTS ix_items_drive_item ON items (drive_id, item_id)");
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<ItemEntity>(e =>
        {
            e.ToTable("items");
            // The same item id can be stored once per scope, so the key is (scope, item_id) and
            // drive_id is not part of it.
            e.HasKey(x => new { x.Scope, x.ItemId });
            e.Property(x => x.Scope).HasColumnName("scope");
            e.Property(x => x.ItemId).HasColumnName("item_id");
            e.Property(x => x.DriveId).HasColumnName("drive_id");
            e.Property(x => x.ParentId).HasColumnName("parent_id");
            e.Property(x => x.Name).HasColumnName("name");
            e.Property(x => x.IsFolder).HasColumnName("is_folder");
            e.Property(x => x.Size).HasColumnName("size");
            e.Property(x => x.ETag).HasColumnName("etag");
            e.Property(x => x.CTag).HasColumnName("ctag");
            e.Property(x => x.CreatedUtc).HasColumnName("created_utc");
            e.Property(x => x.ModifiedUtc).HasColumnName("modified_utc");
        });
        b.Entity<ScopeStateEntity>(e =>
        {
            e.ToTable("scope_state");
            e.HasKey(x => x.Scope);
            e.Property(x => x.Scope).HasColumnName("scope");
            e.Property(x => x.DriveId).HasColumnName("drive_id");
            e.Property(x => x.RootItemId).HasColumnName("root_item_id");
            e.Property(x => x.DeltaLink).HasColumnName("delta_link");
            e.Property(x => x.LastSyncUtc).HasColumnName("last_sync_utc");
        });
        b.Entity<ReadCacheEntity>(e =>
        {
            e.ToTable("read_cache");
            // There is one cached copy per item per drive, so a newer download replaces the
            // existing row instead of adding one.
            e.HasKey(x => new { x.DriveId, x.ItemId });
            e.Property(x => x.DriveId).HasColumnName("drive_id");
            e.Property(x => x.ItemId).HasColumnName("item_id");
            e.Property(x => x.ETag).HasColumnName("etag");
            e.Property(x => x.FileName).HasColumnName("file_name");
            e.Property(x => x.Size).HasColumnName("size");
            e.Property(x => x.DownloadedUtc).HasColumnName("downloaded_utc");
            e.Property(x => x.LastAccessUtc).HasColumnName("last_access_utc");
            e.Property(x => x.LocalPath).HasColumnName("local_path");
            // The index on last_access_utc lets queries that sort or filter by last access avoid a
            // full scan.
            e.HasIndex(x => x.LastAccessUtc);
        });
    }
}

/// <summary>
/// String properties default to empty text so they fill NOT NULL columns, and the nullable
/// properties map to NULL-able columns.
/// </summary>
public sealed class ItemEntity
{
    public string Scope { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string DriveId { get; set; } = "";
    public string? ParentId { get; set; }
    public string Name { get; set; } = "";
    public bool IsFolder { get; set; }
    public long Size { get; set; }
    public string? ETag { get; set; }
    public string? CTag { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
}

public sealed class ScopeStateEntity
{
    public string Scope { get; set; } = "";
    public string DriveId { get; set; } = "";
    public string RootItemId { get; set; } = "";
    public string? DeltaLink { get; set; }
    public DateTime? LastSyncUtc { get; set; }
}

public sealed class ReadCacheEntity
{
    public string DriveId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string? ETag { get; set; }
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public DateTime DownloadedUtc { get; set; }
    public DateTime LastAccessUtc { get; set; }
    /// <summary>
    /// This property may hold null, which matches the nullable column added to older databases.
    /// </summary>
    public string? LocalPath { get; set; }
}
