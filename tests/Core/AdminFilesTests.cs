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
    public void Quarantine_copies_verified_and_writes_the_manifest()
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
    }

    [Fact]
    public void Quarantine_delete_refuses_a_folder_without_manifest() =>
        Assert.StartsWith("Kein Manifest", QuarantineFiles.Delete(Path.GetDirectoryName(Write("x/a.dat", "a"))!, 1, "Grund").Error);
}
