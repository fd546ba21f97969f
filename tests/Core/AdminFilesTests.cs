using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.Tests.Core;

public sealed class AdminFilesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lorvalin-admin-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Write(string relative, string content)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void Quarantine_copies_verified_writes_the_manifest_and_deletes_only_after_the_typed_count()
    {
        var source = Write(@"ungesendet/1.dat", "Angebot Stand 3");
        var quarantine = Path.Combine(_root, "quarantaene");

        var (sha, xor) = QuarantineFiles.CopyVerified(source, Path.Combine(quarantine, "1.dat"));
        Assert.Equal((sha, xor), QuarantineFiles.Hashes(Path.Combine(quarantine, "1.dat")));
        Assert.Equal(QuickXorHash.Of(File.ReadAllBytes(source)), xor);

        var entry = new QuarantineEntry(@"X:\Angebot.docx", "X", "d1", "s", "k", "r1", "Hochladen", 15, sha, xor,
            DateTime.UtcNow.AddDays(-3), "423 Locked", "1.dat", "HOST1", "Gesperrt");
        new QuarantineManifest(DateTime.UtcNow, "HOST1", 2, "S-1-5-21-1", "Hängt fest", "Quarantäne", [entry]).Save(quarantine);
        Assert.Contains(";\"" + sha + "\";", File.ReadAllText(Path.Combine(quarantine, QuarantineManifest.CsvName)));
        Assert.Equal(sha, QuarantineManifest.Load(quarantine).Entries.Single().Sha256);

        Assert.True(QuarantineFiles.ConfirmationMatches(" VERWERFEN 1 ", 1));
        Assert.False(QuarantineFiles.ConfirmationMatches("verwerfen 1", 1));
        Assert.False(QuarantineFiles.Delete(quarantine, 2, "Ticket 4711").Ok);
        Assert.False(QuarantineFiles.Delete(quarantine, 1, " ").Ok);
        Assert.True(Directory.Exists(quarantine));
        var deleted = QuarantineFiles.Delete(quarantine, 1, "Ticket 4711");
        Assert.Equal((true, 1, 15L), (deleted.Ok, deleted.Count, deleted.Bytes));
        Assert.False(Directory.Exists(quarantine));
    }

    [Fact]
    public void Quarantine_delete_refuses_a_folder_without_manifest() =>
        Assert.StartsWith("Kein Manifest", QuarantineFiles.Delete(Path.GetDirectoryName(Write("x/a.dat", "a"))!, 1, "Grund").Error);

    [Fact]
    public void Orphans_are_found_only_for_inactive_sids_and_exported_with_manifest_and_marker()
    {
        Write("cache/S-1-5-21-9/ungesendet/a/1.dat", "eins");
        Write("cache/S-1-5-21-9/journal.db", "alt");
        Write("cache/S-1-5-21-7/ungesendet/2.dat", "aktiv");
        Write("cache/Vorlagen/ungesendet/3.dat", "keine SID");
        var cacheRoot = Path.Combine(_root, "cache");

        var orphans = OrphanExport.FindOrphans(cacheRoot, new HashSet<string> { "S-1-5-21-7" });
        Assert.Equal([("S-1-5-21-9", 1, 4L, true)], orphans);

        var share = Path.Combine(_root, "share");
        var result = OrphanExport.Export(Path.Combine(cacheRoot, "S-1-5-21-9"), "S-1-5-21-9", "HOST1", share);
        Assert.True(result.Ok, result.Error);
        var hostDir = Path.Combine(share, "S-1-5-21-9", "HOST1");
        var manifest = OrphanExport.LoadManifest(hostDir);
        Assert.True(manifest.LegacyJournal);
        Assert.Equal(Path.Combine("a", "1.dat"), manifest.Files.Single().RelativePath);
        Assert.Equal("eins", File.ReadAllText(Path.Combine(hostDir, "ungesendet", "a", "1.dat")));
        Assert.Equal("alt", File.ReadAllText(Path.Combine(hostDir, "alt", "journal.db")));
        Assert.Single(Directory.GetFiles(Path.Combine(cacheRoot, "S-1-5-21-9"), "EXPORTIERT-*.txt"));
        Assert.True(File.Exists(Path.Combine(cacheRoot, "S-1-5-21-9", "ungesendet", "a", "1.dat")));
    }
}
