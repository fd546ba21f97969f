using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.FileSystem.Persistence;
using LorvaLin.Drive.FileSystem.Write;
using Microsoft.Data.Sqlite;

namespace LorvaLin.Drive.Tests.FileSystem;

public class PersistenceTests
{
    [Fact]
    public async Task Directory_store_gives_the_loaded_tree_back_after_a_restart_and_applies_deletions()
    {
        var dir = Directory.CreateTempSubdirectory("lorvalin-dir-").FullName;
        var db = Path.Combine(dir, "cache.db");
        CacheDbContext.Initialize(db);
        var target = new RemoteTarget { DriveId = "d1", RootItemId = "root", WebUrl = "https://contoso/Dokumente", SiteUrl = "https://contoso" };
        var created = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        RemoteItem[] items =
        [
            new() { ItemId = "root", Name = "root", IsFolder = true },
            new() { ItemId = "f", ParentId = "root", Name = "Ordner", IsFolder = true },
            new() { ItemId = "a", ParentId = "f", Name = "a.txt", Size = 3, ETag = "e1", CTag = "c1", CreatedUtc = created, ModifiedUtc = created },
        ];
        await new DirectoryStore(db).SaveAsync(target, items, "delta-1", replaceAll: true, default);

        var (loaded, delta) = await new DirectoryStore(db).LoadAsync(target, default);
        Assert.Equal("delta-1", delta);
        var tree = new DirectoryTree("root");
        tree.Apply(loaded, false);
        Assert.Equal(new NodeInfo("a", "a.txt", false, 3, "e1", created, created, "f", "c1"), tree.Find(@"\Ordner\a.txt"));

        await new DirectoryStore(db).SaveAsync(target, [new RemoteItem { ItemId = "a", Deleted = true }], "delta-2", replaceAll: false, default);
        (loaded, delta) = await new DirectoryStore(db).LoadAsync(target, default);
        Assert.Equal(("delta-2", 2), (delta, loaded.Count));
        Assert.Empty((await new DirectoryStore(db).LoadAsync(target with { RootItemId = "other" }, default)).Items);
    }

    private static (StorageLayout Layout, StagingStore Staging, string OldContent) OldLayout()
    {
        var host = Directory.CreateTempSubdirectory("lorvalin-mig-").FullName;
        var profile = Path.Combine(host, "profil");
        var layout = new StorageLayout
        {
            Mode = StorageMode.Profile, HostRoot = host, ProfileRoot = profile,
            JournalDatabase = Path.Combine(profile, "journal.db"), CacheDatabase = Path.Combine(profile, "cache.db"),
            ReadCacheDirectory = Path.Combine(host, "cache"), WriteRoot = Path.Combine(profile, "ungesendet"),
            HostUnsentDirectory = Path.Combine(host, "ungesendet"), LegacyJournal = Path.Combine(host, "journal.db"),
        };
        // Bis 0.6.x: Journal im Cache-Stammverzeichnis, Inhalte mit absolutem Pfad.
        var old = Path.Combine(host, "write", "abc", "L_1.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
        File.WriteAllText(old, "ungesendet");
        JournalStore.InitializeFile(layout.LegacyJournal);
        new JournalStore(layout.LegacyJournal).Upsert(new JournalContext("scope1", "d1", "root", "X", "https://contoso/Dokumente", "Dokumente"),
            new OverlayNode { Key = "L:1", ParentKey = "root", Name = "neu.txt", StagingFile = old, Size = 10, LastChangeUtc = DateTime.UtcNow });
        var staging = StagingStore.Build(layout.WriteRoot, () => false, UnsentPlacement.ProfileWithOverflow, layout.HostUnsentDirectory, long.MaxValue);
        return (layout, staging, old);
    }

    [Fact]
    public void Journal_migration_moves_entries_and_content_into_the_profile_and_keeps_the_old_files()
    {
        var (layout, staging, old) = OldLayout();
        Assert.True(JournalMigration.Needed(layout));

        var result = new JournalMigration().Run(layout, staging);

        Assert.Equal((true, 1, 1, (string?)null), (result.Migrated, result.Entries, result.Contents, result.Error));
        var node = Assert.Single(new JournalStore(layout.JournalDatabase, staging).Load("scope1"));
        Assert.StartsWith(layout.WriteRoot, node.StagingFile);
        Assert.Equal("ungesendet", File.ReadAllText(node.StagingFile!));
        Assert.True(File.Exists(old));
        Assert.True(File.Exists(layout.LegacyJournal + JournalMigration.MigratedSuffix));
        Assert.True(File.Exists(Path.Combine(layout.HostRoot, JournalMigration.MarkerFile)));
        Assert.False(JournalMigration.Needed(layout));
    }

    [Fact]
    public void An_aborted_journal_migration_leaves_the_old_data_unchanged()
    {
        var (layout, staging, _) = OldLayout();

        var result = new JournalMigration { StepHook = step => { if (step == "einsetzen") throw new IOException("Abbruch"); } }.Run(layout, staging);

        Assert.True(result.Failed);
        SqliteConnection.ClearAllPools();
        Assert.True(File.Exists(layout.LegacyJournal));
        Assert.False(File.Exists(layout.JournalDatabase));
        Assert.Empty(Directory.GetFiles(layout.WriteRoot, "*", SearchOption.AllDirectories));
        Assert.True(JournalMigration.Needed(layout));
    }
}
