using System.Globalization;
using ELNERIA.Licensing.Crypto;
using ELNERIA.Licensing.Format;
using ELNERIA.Licensing.Model;
using LorvaLin.Drive.Core.Journal;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Licensing;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.Setup;
using SetupProgram = LorvaLin.Drive.Setup.Program;
using Microsoft.Data.Sqlite;

namespace LorvaLin.Drive.Tests.Setup;

// Runs the setup tool's entry point as the installer would, with a profile list behind Program.RegistryReader.
public sealed class SetupCommandTests : IDisposable
{
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
    private const string Sid = "S-1-5-21-1-2-3-1001";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lorvalin-setup-" + Guid.NewGuid().ToString("N"));
    private readonly string _root;
    private readonly string _home;

    public SetupCommandTests()
    {
        _root = Directory.CreateDirectory(Path.Combine(_dir, "Users")).FullName;
        _home = Directory.CreateDirectory(Path.Combine(_dir, "home")).FullName;
        SetupProgram.RegistryReader = new Profiles(new() { [Sid] = _home, ["S-1-5-21-1-2-3-1002"] = Path.Combine(_dir, "fslogix") });
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private sealed class Profiles(Dictionary<string, string> homes) : IRegistryReader
    {
        public object? GetValue(SettingsHive hive, string keyPath, string name) =>
            name == "ProfileImagePath" ? homes.GetValueOrDefault(keyPath[(ProfileList.Length + 1)..]) : null;

        public IReadOnlyList<string> GetSubKeyNames(SettingsHive hive, string keyPath) =>
            keyPath == ProfileList ? [.. homes.Keys, ".DEFAULT"] : [];
    }

    private static (int Code, string Out, string Error) Run(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        try
        {
            return ((int)typeof(MsiCommands).Assembly.EntryPoint!.Invoke(null, [args])!, o.ToString(), e.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    // The journal table as far as the setup tool reads it (the file system's JournalStore columns and ISO "O" times).
    private string Journal(string dir, params (string Path, JournalState State, double DaysAgo)[] rows)
    {
        var file = Path.Combine(Directory.CreateDirectory(dir).FullName, "journal.db");
        using var db = new SqliteConnection($"Data Source={file};Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "CREATE TABLE journal (id INTEGER PRIMARY KEY AUTOINCREMENT, local_path TEXT NOT NULL, drive_letter TEXT NULL, "
                          + "target_url TEXT NULL, state INTEGER NOT NULL, created_utc TEXT NOT NULL, updated_utc TEXT NOT NULL)";
        cmd.ExecuteNonQuery();
        foreach (var (path, state, days) in rows)
        {
            var at = DateTime.UtcNow.AddDays(-days).ToString("O", CultureInfo.InvariantCulture);
            cmd.CommandText = $"INSERT INTO journal (local_path, drive_letter, target_url, state, created_utc, updated_utc) "
                              + $"VALUES ('{path}', 'S', 'https://contoso.sharepoint.com/sites/a', {(int)state}, '{at}', '{at}')";
            cmd.ExecuteNonQuery();
        }
        return file;
    }

    private string ProfileJournal => Path.Combine(_home, "AppData", "Local", "LorvaLin.Drive");

    [Fact]
    public void PendingListsUnsentEntriesOfProfilesAndOverflowAndCountsUnmountedProfiles()
    {
        var clean = Run("pending", _root);
        Assert.Equal(0, clean.Code);
        Assert.Contains("Keine ausstehenden Änderungen.", clean.Out);

        Journal(ProfileJournal, (@"S:\offen.docx", JournalState.Failed, 1), (@"S:\fertig.docx", JournalState.Completed, 1),
            (@"S:\ersetzt.docx", JournalState.Superseded, 1), (@"S:\desktop.ini", JournalState.LocalOnly, 1));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_root, Sid, "ungesendet")).FullName, "a.dat"), "x");

        var (code, output, _) = Run("pending", _root);
        Assert.Equal(2, code);
        Assert.Contains(@"S:\offen.docx  Ziel https://contoso.sharepoint.com/sites/a  Zustand Failed", output);
        Assert.DoesNotContain("fertig.docx", output);
        Assert.DoesNotContain("ersetzt.docx", output);
        Assert.DoesNotContain("desktop.ini", output);
        Assert.Contains("1 ungesendete Inhalte im Überlauf", output);
        Assert.Contains("HINWEIS  1 Benutzerprofil(e) sind nicht eingebunden", output);
        Assert.Contains("2 Änderung(en) sind noch nicht in SharePoint angekommen.", output);
    }

    [Fact]
    public void PendingTreatsAnUnreadableJournalAsPending()
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(ProfileJournal).FullName, "journal.db"), "kein SQLite");

        var (code, output, _) = Run("pending", _root);
        Assert.Equal(2, code);
        Assert.Contains("WARNUNG  Journal von " + Sid + " nicht lesbar", output);
        Assert.Contains("Mindestens ein Journal konnte nicht geprüft werden", output);
    }

    [Fact]
    public void SummaryCountsRecentEntriesWithinTheDays()
    {
        Journal(ProfileJournal, ("neu", JournalState.Pending, 1), ("alt", JournalState.Conflict, 20), ("fertig", JournalState.Completed, 2), ("desktop.ini", JournalState.LocalOnly, 1));
        Journal(Path.Combine(_root, "S-1-5-21-1-2-3-1003"), ("altbestand", JournalState.Pending, 3));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_root, Sid, "ungesendet")).FullName, "a.dat"), "x");

        var (code, output, _) = Run("summary", _root, "7");
        Assert.Equal(0, code);
        Assert.StartsWith("""{"journals":2,"unsent":4,"recent":2,"days":7,"oldestUnsent":20,"unreadable":0,"notMounted":1}""", output);
    }

    [Fact]
    public void LicenseImportRefusesKeyNotSignedByTheProductKeys()
    {
        using var pair = LicenseCrypto.CreateKeyPair();
        var key = LicenseKey.Sign(new LicensePayload
        {
            Kid = ProductKeys.All[0].Kid, LicenseId = Guid.NewGuid(), Product = ProductKeys.ProductCode, Model = LicenseModel.Term,
            IssuedAt = DateTimeOffset.UtcNow.AddDays(-1), Until = DateOnly.FromDateTime(DateTime.UtcNow).AddYears(1),
        }, pair);
        var file = Path.Combine(_dir, "lizenz.txt");
        File.WriteAllText(file, "Ihr Lizenzschlüssel: " + key);

        var (code, _, error) = Run("license-import", "--file", file);
        Assert.Equal(1, code);
        Assert.StartsWith("FEHLER: Der Lizenzschlüssel wurde nicht gespeichert: ", error);
    }

    [Fact]
    public void DriverCommandsAnswerTheMissingCbfsRuntimeKey()
    {
        var cab = Path.Combine(_dir, "cbfs.cab");
        File.WriteAllText(cab, "");
        foreach (var args in new[] { new[] { "status" }, new[] { "install", cab } })
        {
            var (code, _, error) = Run(args);
            Assert.Equal(1, code);
            Assert.Equal("FEHLER: " + CbfsRuntimeKey.MissingMessage, error.TrimEnd());
        }
    }
}
