using LorvaLin.Drive.AdminKit;
using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.Tests.AdminKit;

/// <summary>Ereignisse, die AdminOps ins Betriebsprotokoll schreibt.</summary>
internal sealed class RecordingOperationsLog : IOperationsLog
{
    public List<(OperationsEvent Id, long? Count)> Events { get; } = [];
    public void Write(OperationsEvent id, LogSeverity severity, string message, long? count = null, long? bytes = null) => Events.Add((id, count));
}

public sealed class AdminOpsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lorvalin-adminops-").FullName;
    private readonly RecordingOperationsLog _log = new();

    public AdminOpsTests() => AdminOps.Log = _log;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Write(string relative, string content)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void Quarantine_is_discarded_only_with_the_typed_count_and_a_reason_and_logged()
    {
        var quarantine = Path.GetDirectoryName(Write(Path.Combine("q", "1.dat"), "Angebot"))!;
        var entry = new QuarantineEntry(@"X:\Angebot.docx", "X", "d1", "s", "k", "r1", "Hochladen", 7, "sha", "xor",
            DateTime.UtcNow, null, "1.dat", "HOST1", "Gesperrt");
        new QuarantineManifest(DateTime.UtcNow, "HOST1", 2, "S-1-5-21-1", "Hängt fest", "Quarantäne", [entry]).Save(quarantine);

        Assert.StartsWith("Bestätigung fehlt", AdminOps.DeleteQuarantine(quarantine, "verwerfen 1", "Ticket 4711").Error);
        Assert.StartsWith("Die Anzahl stimmt nicht", AdminOps.DeleteQuarantine(quarantine, "VERWERFEN 2", "Ticket 4711").Error);
        Assert.Equal("Begründung fehlt.", AdminOps.DeleteQuarantine(quarantine, "VERWERFEN 1", " ").Error);
        Assert.Empty(_log.Events);

        var result = AdminOps.DeleteQuarantine(quarantine, " VERWERFEN 1 ", "Ticket 4711");

        Assert.Equal((true, 1, 7L), (result.Ok, result.Count, result.Bytes));
        Assert.False(Directory.Exists(quarantine));
        Assert.Equal([(OperationsEvent.QuarantineDeleted, 1L)], _log.Events);
    }

    [Fact]
    public void Orphans_of_signed_off_users_are_found_and_exported_to_the_share_with_manifest_and_marker()
    {
        Write(Path.Combine("cache", "S-1-5-21-9", "ungesendet", "a", "1.dat"), "eins");
        Write(Path.Combine("cache", "S-1-5-21-9", "journal.db"), "alt");
        Write(Path.Combine("cache", "S-1-5-21-7", "ungesendet", "2.dat"), "angemeldet");
        Write(Path.Combine("cache", "Vorlagen", "ungesendet", "3.dat"), "keine SID");
        var cacheRoot = Path.Combine(_root, "cache");
        AdminOps.ActiveSids = () => new HashSet<string> { "S-1-5-21-7" };

        Assert.Equal([("S-1-5-21-9", 1, 4L, true)], AdminOps.FindOrphans(cacheRoot));

        var result = AdminOps.ExportOrphans(cacheRoot, "S-1-5-21-9", Path.Combine(_root, "share"));

        Assert.True(result.Ok, result.Error);
        var manifest = OrphanExport.LoadManifest(result.Directory!);
        Assert.Equal((true, Path.Combine("a", "1.dat")), (manifest.LegacyJournal, manifest.Files.Single().RelativePath));
        Assert.Equal("eins", File.ReadAllText(Path.Combine(result.Directory!, "ungesendet", "a", "1.dat")));
        Assert.Equal("alt", File.ReadAllText(Path.Combine(result.Directory!, "alt", "journal.db")));
        Assert.Single(Directory.GetFiles(Path.Combine(cacheRoot, "S-1-5-21-9"), "EXPORTIERT-*.txt"));
        Assert.True(File.Exists(Path.Combine(cacheRoot, "S-1-5-21-9", "ungesendet", "a", "1.dat")));
        Assert.Equal([(OperationsEvent.OrphanedUploadsExported, 1L)], _log.Events);
    }
}
