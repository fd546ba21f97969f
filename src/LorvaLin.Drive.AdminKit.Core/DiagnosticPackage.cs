/*
 * Builds a diagnostic ZIP in four stages. It collects each section as a text file in a fresh temp
 * folder, writes an INHALT.md index from the recorded file list, zips the folder into the target
 * directory and then deletes the folder. The sections are versions, per-user log exports and
 * journal statistics, license state, registry policies, and optionally a readiness check and
 * output from external Windows tools. A single Anonymizer instance is shared by all sections, so
 * names it learns from earlier log rows are known to it when later sections run their text through
 * it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Licensing;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Paket für den Anbieter: alles, was zur Fehleranalyse nötig ist, anonymisiert und als ZIP.
/// Datenbanken nur lesend geöffnet; das Journal nur als Statistik, keine Inhalte.
/// </summary>
public static class DiagnosticPackage
{
    public static string Create(DiagnosticSources src, string targetDirectory,
        Action<string>? progress = null)
    {
        // Created once per package and registered with the current Windows user name before any
        // section is written, so every later anon call works against the same instance.
        var anon = new Anonymizer();
        anon.AddKnown(Environment.UserName);

        // Each package gets its own work folder, made unique by the first 8 hex characters of a
        // new GUID.
        var work = Path.Combine(Path.GetTempPath(), "ctd-diagnose-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        var toc = new List<(string Datei, string Inhalt)>();

        // Writes a section as UTF-8 without BOM and records its name and description in toc, which
        // later becomes the table in INHALT.md; only files written through Put appear there.
        void Put(string name, string content, string what)
        {
            File.WriteAllText(Path.Combine(work, name), content, new UTF8Encoding(false));
            toc.Add((name, what));
        }

        try
        {
            progress?.Invoke("Versionen");
            Put("versionen.txt", Versions(src), "Versionen der Programmdateien, Windows, .NET");

            // idx is incremented before the log.db check, so numbering follows the position in
            // HostUserRoots: if the second of three roots has no log.db, the files are numbered 1
            // and 3.
            var idx = 0;
            foreach (var root in src.HostUserRoots)
            {
                idx++;
                var logDb = Path.Combine(root, "log.db");
                if (!File.Exists(logDb)) continue;
                progress?.Invoke($"Protokoll {idx}");
                // The same days value filters the export and is repeated in the description, and
                // the folder name of the root goes through anon.Hash rather than appearing as
                // plain text.
                var (csv, slow) = ExportLog(logDb, src.Days, anon);
                Put($"protokoll-{idx}.csv", csv,
                    $"Agent-Protokoll der letzten {src.Days} Tage (Benutzer {anon.Hash(Path.GetFileName(root))}), anonymisiert");
                Put($"langsame-vorgaenge-{idx}.csv", slow,
                    "Protokoll langsamer Vorgänge (Kategorie 19), anonymisiert");
                var journalDb = Path.Combine(root, "journal.db");
                if (File.Exists(journalDb))
                    Put($"journal-statistik-host-{idx}.txt", JournalStatistics(journalDb, anon),
                        "Journal-Statistik (Host bzw. bis 0.6.x), keine Inhalte und keine Namen");
            }
            // Profile journals are numbered separately from host roots and are taken as given,
            // without a File.Exists check.
            var p = 0;
            foreach (var journalDb in src.ProfileJournals)
                Put($"journal-statistik-profil-{++p}.txt", JournalStatistics(journalDb, anon),
                    "Journal-Statistik (Profil), keine Inhalte und keine Namen");

            progress?.Invoke("Lizenz");
            // The license text, including any error message from LicenseSection, passes through
            // anon.Text before it is written.
            Put("lizenz.txt", anon.Text(LicenseSection()),
                "Benutzerlizenz dieses Computers (Zustand, Lizenz-ID, Daten, Testzeitraum; nie der Schlüssel)");

            progress?.Invoke("Richtlinien");
            Put("richtlinien.txt", Policies(anon),
                "Richtlinienstand (HKLM/HKCU), Werte mit Namen und Adressen gehasht");

            if (src.Readiness is not null)
            {
                progress?.Invoke("Bereitschaftscheck");
                Put("bereitschaftscheck.md", anon.Text(ReadinessCheck.Run(src.Readiness, new ReadinessOptions()).ToMarkdown()),
                    "Bereitschaftscheck (Kurzlauf ohne Anmeldung)");
            }

            if (src.RunExternal)
            {
                progress?.Invoke("Leistungsindikatoren");
                Put("leistungsindikatoren.csv",
                    anon.Text(Run("typeperf", "\"\\LorvaLin.Drive(*)\\*\" -sc 1")),
                    "Momentaufnahme der Leistungsindikatoren (typeperf)");

                progress?.Invoke("Ereignisprotokoll");
                Put("ereignisse-betrieb.txt",
                    anon.Text(Run("wevtutil", "qe \"LorvaLin.Drive/Betrieb\" /c:2000 /rd:true /f:text")),
                    "Ereigniskanal LorvaLin.Drive/Betrieb (neueste 2000), anonymisiert");
                Put("ereignisse-anwendung.txt",
                    anon.Text(Run("wevtutil",
                        "qe Application /q:\"*[System[Provider[@Name='LorvaLin.Drive']]]\" /c:500 /rd:true /f:text")),
                    "Anwendungsprotokoll, Quelle LorvaLin.Drive (neueste 500), anonymisiert");

                // The script runs only when a tools directory is set and the script file exists
                // there; otherwise no Anmeldespuren section is produced.
                var spurPs1 = src.ToolsDirectory is null ? null : Path.Combine(src.ToolsDirectory, "Get-AnmeldeSpuren.ps1");
                if (spurPs1 is not null && File.Exists(spurPs1))
                {
                    progress?.Invoke("Anmeldespuren");
                    // The script writes its raw JSON into the work folder. Only the anonymized
                    // copy (with GUIDs hashed) is added, and the raw file is deleted before
                    // zipping so it never ends up in the archive. If the script produced no file,
                    // the section is skipped.
                    var roh = Path.Combine(work, "anmeldespuren.roh.json");
                    Run("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{spurPs1}\" -Ausgabe \"{roh}\"");
                    if (File.Exists(roh))
                    {
                        Put("anmeldespuren.json", anon.Text(File.ReadAllText(roh), guidHash: true),
                            "Get-AnmeldeSpuren (WAM, Geräteregistrierung, Office-Identitäten), anonymisiert, GUIDs gehasht");
                        File.Delete(roh);
                    }
                }
            }

            // The index is built last so toc already holds every section; INHALT.md is written
            // directly and therefore does not list itself.
            var inhalt = new StringBuilder("# Diagnosepaket LorvaLin.Drive\r\n\r\n");
            inhalt.Append(CultureInfo.InvariantCulture,
                $"Erstellt {DateTime.Now:dd.MM.yyyy HH:mm} mit dem Admin-Kit {ProductInfo.Version}. Host {anon.Hash(Environment.MachineName)}.\r\n\r\n");
            inhalt.Append("Vorab anonymisiert: keine Tokens; Benutzer-, Datei-, Ordner- und Websitenamen sowie E-Mail-Adressen sind durch #-Kürzel ersetzt (gesalzener Hash, je Paket verschieden; gleiche Namen haben im Paket dasselbe Kürzel). Journal nur als Statistik, keine Inhalte.\r\n\r\n| Datei | Inhalt |\r\n|---|---|\r\n");
            foreach (var (datei, inhaltBez) in toc)
                inhalt.Append(CultureInfo.InvariantCulture, $"| {datei} | {inhaltBez} |\r\n");
            File.WriteAllText(Path.Combine(work, "INHALT.md"), inhalt.ToString(), new UTF8Encoding(false));

            Directory.CreateDirectory(targetDirectory);
            // The archive name carries the local time down to the second; the target directory is
            // created first if it is missing.
            var zip = Path.Combine(targetDirectory, $"LorvaLin.Drive-Diagnose-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            ZipFile.CreateFromDirectory(work, zip);
            return zip;
        }
        finally
        {
            // The finally block runs on success too, after the ZIP is already outside the work
            // folder. Only IOException is swallowed here, so other cleanup errors propagate.
            try { Directory.Delete(work, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Reports OS, runtime and kit versions, then the product version and last write time of each
    /// matching .exe or .dll in the program directory, sorted by path; a missing directory yields a
    /// single note line instead.
    /// </summary>
    private static string Versions(DiagnosticSources src)
    {
        var sb = new StringBuilder();
        sb.AppendLine(CultureInfo.InvariantCulture, $"Windows: {Environment.OSVersion.VersionString} ({System.Runtime.InteropServices.RuntimeInformation.OSDescription})");
        sb.AppendLine(CultureInfo.InvariantCulture, $".NET: {Environment.Version}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Admin-Kit: {ProductInfo.Version}");
        if (Directory.Exists(src.ProgramDirectory))
        {
            foreach (var file in Directory.EnumerateFiles(src.ProgramDirectory, "LorvaLin.Drive*.*")
                         .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                     || f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                         .Order())
            {
                var info = FileVersionInfo.GetVersionInfo(file);
                sb.AppendLine(CultureInfo.InvariantCulture,
                    $"{Path.GetFileName(file)}: {info.ProductVersion} ({File.GetLastWriteTime(file):dd.MM.yyyy HH:mm})");
            }
        }
        else
        {
            sb.AppendLine("LorvaLin.Drive nicht installiert (kein Programmordner).");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Opens read-only with pooling disabled, so disposing the connection releases the database
    /// file instead of keeping it in a pool.
    /// </summary>
    private static Microsoft.Data.Sqlite.SqliteConnection OpenReadOnly(string path)
    {
        var conn = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Wraps a value in double quotes, doubles inner quotes and turns CR/LF into spaces, so each
    /// log row stays on one CSV line and a ';' in the value stays inside the field. Example: a"b
    /// plus newline plus c becomes "a""b c". Null becomes "".
    /// </summary>
    private static string Csv(string? s) =>
        "\"" + (s ?? "").Replace("\"", "\"\"", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal) + "\"";

    /// <summary>Agent-Protokoll der Tage als CSV; pfad- und namensbereinigt; plus Teilmenge der langsamen Vorgänge.</summary>
    public static (string Csv, string Slow) ExportLog(string logDb, int days, Anonymizer anon)
    {
        // Both outputs share the same header; the slow output is a subset of the full export's
        // lines.
        var (csv, slow) = (new StringBuilder(), new StringBuilder());
        const string Header = "ts_utc;session_id;machine;agent_version;drive_letter;category;severity;operation;result;duration_ms;error_code;error_text;message;correlation_id;process_name;local_path;windows_user;upn;target_url;drive_id\r\n";
        csv.Append(Header);
        slow.Append(Header);
        using var conn = OpenReadOnly(logDb);
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT ts_utc, session_id, machine, agent_version, drive_letter, category, category_name, "
            + "severity_name, operation, result, duration_ms, error_code, error_text, message, correlation_id, "
            + "process_name, local_path, windows_user, upn, target_url, drive_id FROM log WHERE ts_utc >= $since ORDER BY id";
        // The cutoff is now in UTC minus days, rendered as yyyy-MM-ddTHH:mm:ss and compared with
        // ts_utc in SQL; days = 7 keeps rows from the last seven days.
        cmd.Parameters.AddWithValue("$since", DateTime.UtcNow.AddDays(-days).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // NULL columns become null, and every other value is turned into text with the
            // invariant culture, so numbers do not depend on the local format.
            string? S(int i) => rd.IsDBNull(i) ? null : Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture);
            // The SELECT has 21 columns and the header 20: machineRaw reads index 17, which is the
            // windows_user column, and upnRaw reads index 18, upn.
            var machineRaw = S(17);
            var upnRaw = S(18);
            anon.AddKnown(machineRaw);
            anon.AddKnown(machineRaw?.Split('\\').LastOrDefault());
            anon.AddKnown(upnRaw);
            anon.AddKnown(S(2));
            // The output category column takes category_name (index 6), while the numeric category
            // (index 5) is used only for the slow-operation filter below. Free-text columns go
            // through anon.Text and Csv, identifiers through anon.Hash, the local path through
            // anon.Path and the target URL through anon.Url.
            string?[] v =
            [
                S(0), S(1), anon.Hash(S(2)), S(3), S(4), Csv(S(6)), S(7), Csv(S(8)),
                Csv(anon.Text(S(9))), S(10), Csv(S(11)), Csv(anon.Text(S(12))), Csv(anon.Text(S(13))),
                S(14), S(15), Csv(anon.Path(S(16))), anon.Hash(machineRaw), anon.Hash(upnRaw), anon.Url(S(19)), anon.Hash(S(20))
            ];
            var line = string.Join(';', v) + "\r\n";
            csv.Append(line);
            // Rows with the Performance category are written to both outputs, not moved out of the
            // full export.
            if (rd.GetInt32(5) == (int)LorvaLin.Drive.Core.Logging.LogCategory.Performance)
                slow.Append(line);
        }
        return (csv.ToString(), slow.ToString());
    }

    /// <summary>Journal-Inhalte werden nie ausgegeben: nur Anzahl, Summe der Bytes, Zustände und Schritte.</summary>
    public static string JournalStatistics(string journalDb, Anonymizer anon)
    {
        // Only counts, sums and schema facts are queried. A SqliteException at any point stops
        // further output but keeps the lines already written, followed by the error code.
        var sb = new StringBuilder();
        try
        {
            using var conn = OpenReadOnly(journalDb);
            // Returns the first column of the first row as invariant text; a NULL result such as
            // MIN on an empty table gives an empty string.
            string Scalar(string sql)
            {
                using var c = conn.CreateCommand();
                c.CommandText = sql;
                return Convert.ToString(c.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
            }
            // Prints one line per group: key (or '-' for NULL), row count and summed size in MB
            // with one decimal; SUM 3145728 bytes prints 3.0 MB, and a NULL sum counts as 0.
            void Group(string title, string sql)
            {
                sb.AppendLine(title);
                using var c = conn.CreateCommand();
                c.CommandText = sql;
                using var rd = c.ExecuteReader();
                while (rd.Read())
                    sb.AppendLine(CultureInfo.InvariantCulture,
                        $"  {(rd.IsDBNull(0) ? "-" : rd.GetValue(0))}: {rd.GetValue(1)} Einträge, {(rd.IsDBNull(2) ? 0L : rd.GetInt64(2)) / 1024d / 1024d:N1} MB");
            }
            // The file size uses integer division, so 1536 bytes shows as 1 KB.
            sb.AppendLine(CultureInfo.InvariantCulture, $"Journal {anon.Path(journalDb)}, Schema user_version {Scalar("PRAGMA user_version")}, Dateigröße {new FileInfo(journalDb).Length / 1024} KB");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Einträge gesamt: {Scalar("SELECT COUNT(*) FROM journal")}, ohne Inhalt (Datei, kein Löschen, staging_file leer, neu): {Scalar("SELECT COUNT(*) FROM journal WHERE is_folder = 0 AND deleted = 0 AND staging_file IS NULL AND item_id IS NULL")}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Ältester Eintrag (UTC): {Scalar("SELECT MIN(last_change_utc) FROM journal")}, mit mindestens 3 Fehlversuchen: {Scalar("SELECT COUNT(*) FROM journal WHERE attempts >= 3")}");
            Group("Je Zustand:", "SELECT state, COUNT(*), SUM(size) FROM journal GROUP BY state");
            Group("Je Schritt (1 Upload, 2 Umbenennen, 3 Löschen, 4 Metadaten, 5 Ordner anlegen):", "SELECT step_type, COUNT(*), SUM(size) FROM journal GROUP BY step_type");
            Group("Je Laufwerk:", "SELECT drive_letter, COUNT(*), SUM(size) FROM journal GROUP BY drive_letter");
            // The content_location breakdown runs only when that column exists in the journal
            // table, so schemas without it still produce the rest of the statistics.
            if (Scalar("SELECT COUNT(*) FROM pragma_table_info('journal') WHERE name = 'content_location'") != "0")
            {
                sb.AppendLine("Je Ablage des Inhalts (ab 0.7.0):");
                using var c = conn.CreateCommand();
                c.CommandText = "SELECT content_location, content_host, COUNT(*), SUM(size) FROM journal GROUP BY content_location, content_host";
                using var rd = c.ExecuteReader();
                while (rd.Read())
                    sb.AppendLine(CultureInfo.InvariantCulture,
                        $"  {(rd.IsDBNull(0) ? "-" : rd.GetValue(0))} (Host {(rd.IsDBNull(1) ? "-" : anon.Hash(rd.GetString(1)))}): {rd.GetValue(2)} Einträge, {(rd.IsDBNull(3) ? 0L : rd.GetInt64(3)) / 1024d / 1024d:N1} MB");
            }
            sb.AppendLine(CultureInfo.InvariantCulture, $"Sicherungen (Einträge im Sicherungsordner): {Scalar("SELECT COUNT(*) FROM backups")}");
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            sb.AppendLine("Journal nicht lesbar: " + ex.SqliteErrorCode);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads the license diagnostics without persisting a trial. The tenant is read from the
    /// machine configuration only through the ConfiguredTenant callback. Any exception other than
    /// OutOfMemoryException is turned into a one-line message instead of aborting the package.
    /// </summary>
    private static string LicenseSection()
    {
        try
        {
            using var lic = new DriveLicenseService(new DriveLicenseOptions
            {
                PersistTrial = false,
                ConfiguredTenant = () =>
                {
                    var reader = new ConfigurationLoader(new WindowsRegistryReader()).Load();
                    return reader.Machine.TenantId;
                }
            });
                var section = lic.DiagnosticsSection();
            var usage = LicenseUsageSnapshot.Load();
            // The usage block is appended only when a snapshot exists, and a missing seat count
            // prints '-'.
            if (usage is not null)
                section += $"\r\n[Lizenznutzung]\r\nMindestens {usage.DistinctUsers} aktive Benutzer in {usage.Days} Tagen (Untergrenze, ohne Namen), lizenziert: {usage.Seats?.ToString(CultureInfo.InvariantCulture) ?? "-"}, ermittelt {usage.CreatedUtc:yyyy-MM-dd}, Quelle {usage.Source}\r\n";
            return section;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return "Lizenzprüfung nicht möglich: " + ex.Message;
        }
    }

    /// <summary>
    /// Dumps three policy/settings keys in fixed order, writing a header for each and '(nicht
    /// vorhanden)' when the key is absent.
    /// </summary>
    private static string Policies(Anonymizer anon)
    {
        var sb = new StringBuilder();
        void Dump(Microsoft.Win32.RegistryKey root, string label, string path)
        {
            using var key = root.OpenSubKey(path);
            sb.AppendLine(CultureInfo.InvariantCulture, $"[{label}\\{path}]");
            if (key is null) { sb.AppendLine("  (nicht vorhanden)"); return; }
            DumpKey(key, "  ");
        }
        void DumpKey(Microsoft.Win32.RegistryKey k, string indent)
        {
            // Value names are sorted case-insensitively. Names containing RuntimeKey or Secret, or
            // equal to LicenseKey, are listed only as present, without their value.
            foreach (var name in k.GetValueNames().Order(StringComparer.OrdinalIgnoreCase))
            {
                if (name.Contains("RuntimeKey", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Secret", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("LicenseKey", StringComparison.OrdinalIgnoreCase))
                {
                    sb.AppendLine(CultureInfo.InvariantCulture, $"{indent}{name} = (vorhanden, Wert nicht ausgegeben)");
                    continue;
                }
                var value = k.GetValue(name);
                // Multi-string values are joined with ' | '; every printed value goes through
                // anon.Text.
                var text = value is string[] arr ? string.Join(" | ", arr) : Convert.ToString(value, CultureInfo.InvariantCulture);
                sb.AppendLine(CultureInfo.InvariantCulture, $"{indent}{name} = {anon.Text(text)}");
            }
            // Subkeys are walked recursively, each level indented two more spaces; subkeys that
            // cannot be opened are skipped.
            foreach (var sub in k.GetSubKeyNames())
            {
                using var child = k.OpenSubKey(sub);
                if (child is null) continue;
                sb.AppendLine(CultureInfo.InvariantCulture, $"{indent}[{sub}]");
                DumpKey(child, indent + "  ");
            }
        }
        Dump(Microsoft.Win32.Registry.LocalMachine, "HKLM", "SOFTWARE\\Policies\\dorsaria\\LorvaLin.Drive");
        Dump(Microsoft.Win32.Registry.LocalMachine, "HKLM", "SOFTWARE\\dorsaria\\LorvaLin.Drive");
        Dump(Microsoft.Win32.Registry.CurrentUser, "HKCU", "SOFTWARE\\Policies\\dorsaria\\LorvaLin.Drive");
        return sb.ToString();
    }

    /// <summary>
    /// Runs a tool without a window and returns its standard output as UTF-8 text. After 120000 ms
    /// (two minutes) the process tree is killed and a timeout marker is returned. A start failure
    /// (Win32Exception) becomes a short message instead of an exception.
    /// </summary>
    private static string Run(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using var p = Process.Start(psi)!;
            var task = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(120_000))
            {
                p.Kill(true);
                return "(Zeitüberschreitung)";
            }
            return task.Result;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return $"({exe} nicht ausführbar: {ex.Message})";
        }
    }
}
