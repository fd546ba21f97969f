using LorvaLin.Drive.AdminKit;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Logging;

namespace LorvaLin.Drive.Tests.AdminKit;

public sealed class DiagnosticTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lorvalin-diagnose-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // Das ganze Paket (DiagnosticPackage.Create) liest auch die Richtlinien aus der Registry und läuft
    // deshalb nur unter Windows; die Protokollausfuhr ist sein anonymisierender Teil.
    [Fact]
    public async Task Log_export_hashes_users_hosts_paths_addresses_and_drops_tokens()
    {
        var db = Path.Combine(_root, "S-1-5-21-9", "log.db");
        var log = new SqliteActivityLog(db, retentionDays: 30, maxMB: 10);
        var who = new LogEntry
        {
            Category = LogCategory.Upload, Operation = "Hochladen", MachineName = "RDS-07", WindowsUser = @"MUSTER\emuster",
            Upn = "erika.muster@musterfirma.de", LocalPath = @"C:\Users\emuster\Kunde Müller\Angebot Müller.docx",
            TargetUrl = "https://musterfirma.sharepoint.com/sites/Vertrieb/Angebot.docx",
            Message = @"emuster speichert C:\Users\emuster\Kunde Müller\Angebot Müller.docx auf RDS-07 für erika.muster@musterfirma.de, Link http://[Vertrieb/Angebot.docx Bearer eyJhbGciOi.eyJzdWIi.c2ln",
        };
        log.Write(who);
        log.Write(who with { Category = LogCategory.Performance, Operation = "Langsam", Message = "3200 ms auf RDS-07" });
        await log.DisposeAsync();

        var anon = new Anonymizer();
        var (csv, slow) = DiagnosticPackage.ExportLog(db, 7, anon);

        foreach (var secret in new[] { "emuster", "erika.muster", "musterfirma", "RDS-07", "Vertrieb", "Angebot", "Müller", "eyJ" })
            Assert.DoesNotContain(secret, csv, StringComparison.OrdinalIgnoreCase);
        Assert.Contains(anon.Hash("RDS-07"), csv);
        Assert.Contains(@"C:\Users\" + anon.Hash("emuster") + @"\" + anon.Hash("Kunde Müller") + @"\" + anon.Hash("Angebot Müller") + ".docx", csv);
        Assert.Contains("https://" + anon.Hash("musterfirma") + ".sharepoint.com/sites/" + anon.Hash("Vertrieb"), csv);
        Assert.Equal(3, csv.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Contains("Langsam", Assert.Single(slow.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Skip(1)));
    }
}
