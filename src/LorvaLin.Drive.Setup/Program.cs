/*
 * Command-line entry point that takes a verb from the first argument and sends it to driver setup,
 * status reporting, pending-change checks or MsiCommands, then maps the outcome to an exit code.
 * Install, Uninstall and Status each create a CBFS object through CbfsLicensing and act on the
 * driver identified by OwnGuid, and PrintStatus reports the driver's state and version. Pending
 * and Summary follow the same path: ResolveRoots turns the root argument into one or more cache
 * roots, and Journals collects journal.db files under those roots and in the registry's user
 * profiles. Each journal is then opened read-only to find entries that are not completed,
 * superseded or local-only. Both commands also count .dat files in each user's "ungesendet" folder
 * as unsent overflow, and profile lookups go through the replaceable RegistryReader field.
 */
using System.Globalization;
using System.Text.Json;
using LorvaLin.Drive.Cbfs;
using LorvaLin.Drive.Core.Journal;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.Policy;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace LorvaLin.Drive.Setup;

internal static class Program
{
    /// <summary>
    /// Product identifier passed to every CBFS call here, so install, uninstall, status and version
    /// queries all address the same driver registration.
    /// </summary>
    private const string OwnGuid = "{5F2C6AFD-CFC7-4C56-84E6-6E801BD12C84}";

    /// <summary>
    /// Process exit codes: Status returns ExitNotInstalled, Pending returns ExitPending, and
    /// Install or Uninstall return ExitReboot when CBFS reports that a restart is needed.
    /// </summary>
    private const int ExitOk = 0;
    private const int ExitError = 1;
    private const int ExitPending = 2;
    private const int ExitNotInstalled = 4;
    private const int Modules = 65538;
    private const int ExitReboot = 3010;

    /// <summary>
    /// Arguments and result values for GetDriverStatus; any other status value is printed as a raw
    /// number by PrintStatus.
    /// </summary>
    private const int ModuleDriver = 2;
    private const int DriverNotInstalled = 0;
    private const int DriverStopped = 1;
    private const int DriverRunning = 4;

    /// <summary>Lesezugriff auf HKLM (Profilliste, Installationswerte); Tests setzen einen eigenen.</summary>
    internal static IRegistryReader RegistryReader = new WindowsRegistryReader();

    private static int Main(string[] args)
    {
        // Umlaute in der Konsolenausgabe als UTF-8.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        try
        {
            // The verb is matched case-insensitively; a verb with too few arguments or an unknown
            // verb falls through to Usage. For summary, the optional day count falls back to 7 if
            // it is missing, unparsable or not positive. For example, "summary auto 0" uses 7.
            return args.FirstOrDefault()?.ToLowerInvariant() switch
            {
                "install" when args.Length >= 2 => Install(args[1]),
                "uninstall" when args.Length >= 2 => Uninstall(args[1]),
                "status" => Status(),
                "pending" when args.Length >= 2 => Pending(ResolveRoots(args[1])),
                "summary" when args.Length >= 2
                    => Summary(ResolveRoots(args[1]), args.Length >= 3 && int.TryParse(args[2], out var d) && d > 0 ? d : 7),
                "register" when args.Length >= 2
                    => MsiCommands.Register(args[1], Option(args, "--cache"), Option(args, "--client"), Option(args, "--tenant")),
                "unregister" when args.Length >= 2 => MsiCommands.Unregister(args[1]),
                "backup-unsent" when args.Length >= 3 => MsiCommands.BackupUnsent(ResolveRoots(args[1]), args[2]),
                "license-import" => MsiCommands.LicenseImport(
                    Option(args, "--file"),
                    args.Contains("--stdin")),
                "legacy-cleanup" when args.Length >= 3 => MsiCommands.LegacyCleanup(args[1], args[2]),
                "start-agents" when args.Length >= 2 => MsiCommands.StartAgents(args[1]),
                _ => Usage(),
            };
        }
        catch (Core.Licensing.CbfsLicenseMissingException ex)
        {
            // Every exception that escapes a command becomes a message on stderr and ExitError, so
            // callers only see exit codes, never an unhandled crash.
            Console.Error.WriteLine("FEHLER: " + ex.Message);
            return ExitError;
        }
        catch (callback.CBFSConnect.CBFSConnectException ex)
        {
            Console.Error.WriteLine($"FEHLER: CBFS meldet Fehler {ex.Code}: {ex.Message}");
            return ExitError;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("FEHLER: " + ex.Message);
            return ExitError;
        }
    }

    // "auto" steht für den konfigurierten Cache-Stamm; die Ermittlung steht einmal hier.
    internal static string ResolveRoot(string root) =>
        string.Equals(root, "auto", StringComparison.OrdinalIgnoreCase)
            ? new ConfigurationLoader(new WindowsRegistryReader()).Load().Machine.CacheRoot
            : root;

    /// <summary>
    /// Bei "auto" der konfigurierte Cache-Stamm und zusätzlich der Fallback-Stamm, Pfade expandiert;
    /// sonst nur der angegebene Pfad.
    /// </summary>
    internal static IReadOnlyList<string> ResolveRoots(string root)
    {
        // An explicit path is returned unchanged and unexpanded; Pending and Summary expand
        // environment variables again later, so both forms end up expanded.
        if (!string.Equals(root, "auto", StringComparison.OrdinalIgnoreCase))
            return new[] { root };
        // ResolveRoot reads the configuration through a new WindowsRegistryReader, not through the
        // RegistryReader field.
        var list = new List<string> { Environment.ExpandEnvironmentVariables(ResolveRoot(root)) };
        var fallback = Environment.ExpandEnvironmentVariables(CacheRootCheck.FallbackRoot);
        // The fallback is added only if it is not already the configured root, so the same
        // directory is never scanned twice. For example, a configured "C:\Cache\" and a fallback
        // "c:\cache" compare equal.
        if (!list.Any(r => SamePath(r, fallback)))
            list.Add(fallback);
        return list;
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            // Both paths are made absolute and lose trailing backslashes before an ordinal
            // case-insensitive comparison, which treats "C:\A\" and "c:\a" as the same path.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false; // unbrauchbarer Pfad — gleicht nichts
        }
    }


    private static string? Option(string[] args, string name)
    {
        // Returns the argument that follows the flag. If the flag is absent or is the last
        // argument, it returns null. For example, ["register", "C:\P", "--cache"] yields null for
        // "--cache".
        var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    private static int Usage()
    {
        // Usage also serves as the fallback for malformed calls, which is why it returns ExitError
        // and not ExitOk.
        Console.WriteLine("Aufruf: LorvaLin.Drive.Setup.exe install <cab> | uninstall <cab> | status | pending <Cache-Stammverzeichnis> | summary <Cache-Stammverzeichnis> [Tage] | register <Programmordner> [--cache <Pfad>] [--client <GUID> --tenant <GUID>] | unregister <Programmordner> | backup-unsent <Cache-Stammverzeichnis> <Ziel> | license-import (--file <Pfad> | --stdin) | legacy-cleanup <Programmordner> <Manifest> | start-agents <Programmordner>");
        return ExitError;
    }

    private static int Install(string cab)
    {
        if (!File.Exists(cab))
        {
            Console.Error.WriteLine("FEHLER: Treiberpaket nicht gefunden: " + cab);
            return ExitError;
        }
        using var cbfs = CbfsLicensing.Create();
        // The full path is passed so a relative cab path still resolves. A non-zero result is
        // treated as the set of modules that need a restart.
        var result = cbfs.Install(Path.GetFullPath(cab), OwnGuid, "", Modules, 0);
        PrintStatus(cbfs);
        // A non-zero result is printed in hex. For example, 0x10 returns ExitReboot and not
        // ExitOk.
        if (result != 0)
        {
            Console.WriteLine($"Treiber installiert. Ein Neustart ist erforderlich (Module 0x{result:X}).");
            return ExitReboot;
        }
        Console.WriteLine("Treiber installiert.");
        return ExitOk;
    }

    private static int Uninstall(string cab)
    {
        using var cbfs = CbfsLicensing.Create();
        // If the driver is not installed, the method reports success without calling Uninstall.
        if (cbfs.GetDriverStatus(OwnGuid, ModuleDriver) == DriverNotInstalled)
        {
            Console.WriteLine("Treiber ist nicht installiert.");
            return ExitOk;
        }
        // If the cab file is missing, an empty path is passed to Uninstall instead of failing
        // early.
        var result = cbfs.Uninstall(File.Exists(cab) ? Path.GetFullPath(cab) : "", OwnGuid, "", 0);
        if (result != 0)
        {
            Console.WriteLine($"Treiber entfernt. Ein Neustart ist erforderlich (Module 0x{result:X}).");
            return ExitReboot;
        }
        Console.WriteLine("Treiber entfernt.");
        return ExitOk;
    }

    private static int Status()
    {
        using var cbfs = CbfsLicensing.Create();
        var status = PrintStatus(cbfs);
        // Only the not-installed state changes the exit code; stopped, running and unknown states
        // all return ExitOk.
        return status == DriverNotInstalled ? ExitNotInstalled : ExitOk;
    }

    private static int PrintStatus(callback.CBFSConnect.CBFS cbfs)
    {
        var status = cbfs.GetDriverStatus(OwnGuid, ModuleDriver);
        var text = status switch
        {
            DriverNotInstalled => "nicht installiert",
            DriverStopped => "installiert, gestoppt",
            DriverRunning => "läuft",
            _ => $"Status {status}"
        };
        // The module version is read only when the driver is installed; otherwise version stays 0
        // and no version is printed.
        var version = status != DriverNotInstalled
            ? cbfs.GetModuleVersion(OwnGuid, ModuleDriver) : 0;
        // The 64-bit version holds four 16-bit fields, highest first. For example,
        // 0x0001000200030004 prints as 1.2.3.4.
        Console.WriteLine($"Treiber: {text}" + (version != 0
            ? $", Version {version >> 48}.{(version >> 32) & 0xFFFF}.{(version >> 16) & 0xFFFF}.{version & 0xFFFF}" : ""));
        return status;
    }

    /// <summary>
    /// Die Journals unter allen Stämmen und in allen Benutzerprofilen, jeweils mit der SID des Besitzers.
    /// Zählt Profile, die nicht eingebunden sind, und meldet nicht lesbare Stämme.
    /// </summary>
    internal static List<(string Journal, string Sid)> Journals(IReadOnlyList<string> roots, out int notMounted,
        out bool rootUnreadable)
    {
        var all = new List<(string Journal, string Sid)>();
        rootUnreadable = false;
        foreach (var r in roots)
        {
            try
            {
                // Each journal.db found anywhere below the root is recorded with a SID taken from
                // the folder structure. An unreadable root sets rootUnreadable and the remaining
                // roots are still scanned.
                if (Directory.Exists(r))
                    foreach (var f in Directory.EnumerateFiles(r, "journal.db", SearchOption.AllDirectories))
                    {
                        var d = Path.GetDirectoryName(f);
                        // The SID is the journal's folder name. When that folder is named
                        // "profil", the name of the folder above it is used instead. For example,
                        // root\S-1-5-21-x\profil\journal.db and root\S-1-5-21-x\journal.db both
                        // yield S-1-5-21-x.
                        var sid = Path.GetFileName(d) == "profil"
                            ? Path.GetFileName(Path.GetDirectoryName(d)) ?? "?" : Path.GetFileName(d);
                        all.Add((f, sid));
                    }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                rootUnreadable = true;
            }
        }
        notMounted = 0;
        // A profile without a journal counts as not mounted only if its home folder or its AppData
        // folder is missing. A mounted profile that simply has no journal is not counted.
        foreach (var (sid, home) in Profiles())
        {
            var j = Path.Combine(home, "AppData", "Local", "LorvaLin.Drive", "journal.db");
            if (File.Exists(j))
                all.Add((j, sid));
            else if (!Directory.Exists(home) || !Directory.Exists(Path.Combine(home, "AppData")))
                notMounted++;
        }
        return all;
    }

    private static int Summary(IReadOnlyList<string> rootList, int days)
    {
        var roots = rootList.Select(Environment.ExpandEnvironmentVariables).ToList();
        var journals = Journals(roots, out var notMounted, out var rootUnreadable);
        // Entries whose created_utc is at or after this cutoff count as recent. With days = 7,
        // anything created within the last seven days is recent.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        var total = 0;
        var recent = 0;
        // An unreadable root adds 1 to this count, no matter how many roots failed.
        var unreadable = rootUnreadable ? 1 : 0;
        // Holds the age in days of the oldest pending entry that has a parseable timestamp; it
        // stays 0 when there are none.
        double oldest = 0;
        foreach (var (journal, _) in journals)
        {
            try
            {
                using var db = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = journal, Mode = SqliteOpenMode.ReadOnly, Pooling = false
                }.ToString());
                db.Open();
                using var has = db.CreateCommand();
                has.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='journal'";
                // A database without a journal table is skipped silently and not counted as
                // unreadable.
                if (Convert.ToInt64(has.ExecuteScalar()) == 0) continue;
                using var cmd = db.CreateCommand();
                cmd.CommandText = "SELECT created_utc FROM journal WHERE state NOT IN ($done, $superseded, $localOnly)";
                cmd.Parameters.AddWithValue("$done", (int)JournalState.Completed);
                cmd.Parameters.AddWithValue("$superseded", (int)JournalState.Superseded);
                cmd.Parameters.AddWithValue("$localOnly", (int)JournalState.LocalOnly);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    total++;
                    // Every pending row counts toward the total. Only rows with a timestamp that
                    // parses as UTC also count toward recent and toward the oldest age.
                    if (!r.IsDBNull(0) && DateTime.TryParse(r.GetString(0), CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var c))
                    {
                        if (c >= cutoff)
                            recent++;
                        oldest = Math.Max(oldest, (DateTime.UtcNow - c).TotalDays);
                    }
                }
            }
            catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException
                or InvalidOperationException)
            {
                // A journal that cannot be opened or queried adds to the unreadable count, and the
                // rest of the journals are still processed.
                unreadable++;
            }
        }
        // Der Überlauf zählt mit.
        foreach (var r in roots)
        {
            try
            {
                if (!Directory.Exists(r)) continue;
                foreach (var userDir in Directory.EnumerateDirectories(r))
                {
                    // Overflow .dat files only add to the unsent total. They have no timestamp
                    // here, so they affect neither recent nor oldestUnsent.
                    var backup = Path.Combine(userDir, "ungesendet");
                    if (Directory.Exists(backup))
                        total += Directory.EnumerateFiles(backup, "*.dat", SearchOption.AllDirectories).Count();
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                unreadable++;
            }
        }
        // The result is printed as a single JSON line, with the oldest age rounded to one decimal.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            journals = journals.Count,
            unsent = total,
            recent,
            days,
            oldestUnsent = Math.Round(oldest, 1),
            unreadable,
            notMounted
        }));
        // Summary always returns 0; problems show up only through the unreadable and notMounted
        // fields.
        return 0;
    }

    /// <summary>
    /// Meldet je ausstehender Änderung Benutzer, Datei und Ziel, dazu den Überlauf und nicht eingebundene Profile.
    /// </summary>
    private static int Pending(IReadOnlyList<string> rootList)
    {
        var roots = rootList.Select(Environment.ExpandEnvironmentVariables).ToList();
        var found = 0;
        var journals = Journals(roots, out var notMounted, out var rootUnreadable);
        // Warnings start at 1 if any root could not be read, and that alone is enough to make
        // Pending return ExitPending.
        var warnings = rootUnreadable ? 1 : 0;
        foreach (var root in roots.Where(Directory.Exists))
            try
            {
                foreach (var userDir in Directory.EnumerateDirectories(root))
                {
                    var backup = Path.Combine(userDir, "ungesendet");
                    if (!Directory.Exists(backup)) continue;
                    // Folders without .dat files produce no output line and do not change the
                    // count.
                    var n = Directory.EnumerateFiles(backup, "*.dat", SearchOption.AllDirectories).Count();
                    if (n == 0) continue;
                    found += n;
                    Console.WriteLine($"AUSSTEHEND  Benutzer {UserName(Path.GetFileName(userDir))}  {n} ungesendete Inhalte "
                        + $"im Überlauf auf diesem Host ({backup})");
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                warnings++;
                Console.WriteLine($"WARNUNG  Überlauf unter {root} nicht lesbar: {ex.Message}");
            }
        foreach (var (file, sid) in journals)
        {
            try
            {
                using var db = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false
                }.ToString());
                db.Open();
                using var has = db.CreateCommand();
                has.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='journal'";
                // A database without a journal table is skipped without a warning.
                if (Convert.ToInt64(has.ExecuteScalar()) == 0) continue;
                using var cmd = db.CreateCommand();
                cmd.CommandText = "SELECT local_path, drive_letter, target_url, state, updated_utc FROM journal "
                                  + "WHERE state NOT IN ($done, $superseded, $localOnly) ORDER BY id";
                cmd.Parameters.AddWithValue("$done", (int)JournalState.Completed);
                cmd.Parameters.AddWithValue("$superseded", (int)JournalState.Superseded);
                cmd.Parameters.AddWithValue("$localOnly", (int)JournalState.LocalOnly);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    found++;
                    // A missing target URL or a missing update time is shown as "?". The state
                    // number is printed as its JournalState name.
                    var target = r.IsDBNull(2) ? "?" : r.GetString(2);
                    Console.WriteLine($"AUSSTEHEND  Benutzer {UserName(sid)}  {r.GetString(0)}  Ziel {target}  "
                        + $"Zustand {(JournalState)r.GetInt32(3)}  seit {(r.IsDBNull(4) ? "?" : r.GetValue(4))}");
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading a journal becomes a warning naming the user and file.
                // Unlike Summary, this catch is not limited to particular exception types.
                warnings++;
                Console.WriteLine($"WARNUNG  Journal von {UserName(sid)} nicht lesbar ({file}): {ex.Message}");
            }
        }
        if (notMounted > 0)
            Console.WriteLine($"HINWEIS  {notMounted} Benutzerprofil(e) sind nicht eingebunden "
                + "(z. B. FSLogix-Profilcontainer nicht angemeldeter Benutzer) und können nicht geprüft werden. "
                + "Ungesendete Änderungen im Profil bleiben bei der Deinstallation erhalten und werden nach einer "
                + "Neuinstallation hochgeladen.");
        // Unreadable journals or overflow folders are treated like pending changes, so the exit
        // code is ExitPending whenever something is found or could not be checked.
        if (found > 0 || warnings > 0)
        {
            Console.WriteLine(found > 0
                ? $"{found} Änderung(en) sind noch nicht in SharePoint angekommen."
                : "Mindestens ein Journal konnte nicht geprüft werden; aus Sicherheitsgründen wird das wie ausstehende Änderungen behandelt.");
            return ExitPending;
        }
        Console.WriteLine("Keine ausstehenden Änderungen.");
        return ExitOk;
    }

    /// <summary>
    /// Die Benutzerprofile des Betriebssystems als SID und Wurzelverzeichnis.
    /// </summary>
    private static IEnumerable<(string Sid, string Home)> Profiles()
    {
        const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        // Only SIDs starting with S-1-5-21- are taken, which skips built-in accounts such as
        // S-1-5-18. Enumeration is lazy, so the registry is read while the caller iterates.
        foreach (var sid in RegistryReader.GetSubKeyNames(SettingsHive.LocalMachine, key).Where(s => s.StartsWith("S-1-5-21-", StringComparison.Ordinal)))
        {
            // Profiles whose ProfileImagePath is not a string value are skipped. The path is
            // expanded because it may contain variables such as %SystemDrive%.
            if (RegistryReader.GetValue(SettingsHive.LocalMachine, key + "\\" + sid, "ProfileImagePath") is string path)
                yield return (sid, Environment.ExpandEnvironmentVariables(path));
        }
    }

    private static string UserName(string sid)
    {
        try
        {
            // Translates the SID into a domain-qualified account name for display.
            return new System.Security.Principal.SecurityIdentifier(sid)
                .Translate(typeof(System.Security.Principal.NTAccount)).Value;
        }
        catch (Exception)
        {
            // If translation fails for any reason, such as a malformed SID or an unknown account,
            // the raw SID is shown instead.
            return sid;
        }
    }
}
