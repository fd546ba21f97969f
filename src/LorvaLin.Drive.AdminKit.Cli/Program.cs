/*
 * Runs the ctd-admin subcommands. Main checks for Windows, picks a handler by the lowercased first
 * argument and wraps the remaining arguments in Args. Handlers either build a Report that Finish
 * saves and prints, talk to a running agent through an AdminChannel bound to a session number,
 * call AdminOps directly, or start a separate executable. Machine policy read from the registry
 * fills in the app registration and tenant when options are absent. Main catches exceptions from
 * any handler and turns them into exit code 4 for a required login or 2 otherwise.
 */
using System.Diagnostics;
using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Licensing;
using LorvaLin.Drive.Policy;
using ELNERIA.Licensing.Client.Storage;

namespace LorvaLin.Drive.AdminKit.Cli;

internal static class Program {
    /// <summary>
    /// Printed for hilfe, --help, -h or no arguments at all, and appended to the error for an
    /// unknown command.
    /// </summary>
    private const string Help =
        """
        LorvaLin.Drive Admin-Kit – Kommandozeile

        ctd-admin anmelden --client-id <id> --tenant-id <id>
        ctd-admin abmelden
        ctd-admin verbindung --website <URL> [--runden 6] [--kleine 100] [--gross-mb 20] [--tagesverlauf <Stunden>]
                             [--standort <Name> --baseline-speichern] [--vergleich <baseline.json>]
        ctd-admin bereitschaft [--host-persistent ja|nein] [--migration] [--mit-anmeldung]
        ctd-admin stresstest <Parameter des Stresstests>
        ctd-admin diagnose [--ziel <Ordner>] [--sid <SID>] [--tage 7]
        ctd-admin vorlagen [--ziel <Ordner>]
        ctd-admin intune-paket --paket <ZIP|Ordner> [--tool <IntuneWinAppUtil.exe>] [--ziel <Ordner>] [--unsigniert-erlauben]
                         (ohne --tool nur Profilexport: Werte der Win32-App, Erkennung, ADMX, Profile, Remediations, Compliance)
        ctd-admin sitzungen
        ctd-admin haengend --sitzung <n> [--pfade] [--csv <Datei>]
        ctd-admin notaus --sitzung <n> (--laufwerk X | --drive-id <id> | --ids <id,id> | --alle) [--auch-wartende]
                         [--bestaetigung "VERWERFEN <Anzahl>" --begruendung "<Text>"] [--quarantaene <Ordner>] [--ohne-quarantaene]
        ctd-admin reimport --sitzung <n> --ordner <Quarantäne>
        ctd-admin quarantaene-verwerfen --ordner <Quarantäne> --bestaetigung "VERWERFEN <Anzahl>" --begruendung "<Text>"
        ctd-admin verwaiste-suchen
        ctd-admin verwaiste-exportieren --freigabe <\\Server\Freigabe> [--sid <SID>]
        ctd-admin verwaiste-importieren --sitzung <n> [--freigabe <\\Server\Freigabe>]
        ctd-admin lizenz [--import <Datei|Schlüssel>] [--nur-benutzer]
                         (ohne --import: Zustand der Benutzerlizenz dieses Computers, nie der Schlüssel)
        ctd-admin lizenznutzung [--tage 90] [--app-id <Client-ID von LorvaLin.Drive>] [--lizenziert <n>] [--workspace <ID>]
                         [--interaktiv] [--hinweis-gelesen] [--admin-client-id <id> --admin-tenant-id <id>]
                         [--datei <Download der Anmeldeprotokolle .csv|.json>]
        ctd-admin lizenznutzung --unbeaufsichtigt [--zertifikat <Fingerabdruck>] [--tage 90] [--bericht <Ordner>]
                         (MITBESTIMMUNGSPFLICHTIG. Orientierungswert und Untergrenze („mindestens N aktive Benutzer“), kein Ersatz
                          für die Verwaltung der Named User. Eigene App-Registrierung des Admin-Kits; Graph beta/auditLogs/signIns
                          oder Log Analytics. Namen gibt es an der Kommandozeile nie. Rückgabecodes 0, 1, 2, 4–10: Admin-Kit-Handbuch)

        Gemeinsam: --bericht <Ordner> (Berichte), --client-id/--tenant-id (sonst aus den Richtlinien),
                   --unsigniert-erlauben (nur Labor: Agent ohne gültige Signatur ansprechen)
        Exit-Codes: 0 grün/erfolgreich, 1 gelb/Vorschau, 2 Fehler/abgebrochen, 3 rot, 4 Anmeldung nötig
        """;

    public static async Task<int> Main(string[] args) {
        // Any platform other than Windows ends with exit code 2 before arguments are read.
        if (!OperatingSystem.IsWindows()) {
            Console.Error.WriteLine("Das Admin-Kit ist nur für Windows.");
            return 2;
        }

        // hilfe matches in any casing, while --help and -h must match exactly; help always exits
        // with 0.
        if (args.Length == 0 || args[0]
                .Equals("hilfe", StringComparison.OrdinalIgnoreCase) || args[0] == "--help" || args[0] == "-h") {
            Console.WriteLine(Help);

            return 0;
        }

        // Lowercasing makes command names case-insensitive; the stuck listing accepts both the
        // umlaut and the ASCII spelling.
        var command = args[0]
            .ToLowerInvariant();
        // Options are everything after the command; stresstest and lizenznutzung instead receive
        // the raw slice so their own parsers see every argument unchanged.
        var a = new Args(args[1..]);
        try {
            switch (command) {
                case "anmelden":
                    return await LoginAsync(a);
                case "abmelden":
                    return Logout();
                case "verbindung":
                    return await ConnectionAsync(a);
                case "bereitschaft":
                    return await ReadinessAsync(a);
                case "stresstest":
                    return await StressAsync(args[1..]);
                case "diagnose":
                    return Diagnose(a);
                case "sitzungen":
                    return await SessionsAsync(a);
                case "haengend" or "hängend":
                    return await StuckAsync(a);
                case "notaus":
                    return await EmergencyStopAsync(a);
                case "reimport":
                    return await ReimportAsync(a);
                case "quarantaene-verwerfen":
                    return DeleteQuarantine(a);
                case "verwaiste-suchen":
                    return FindOrphans();
                case "verwaiste-exportieren":
                    return ExportOrphans(a);
                case "verwaiste-importieren":
                    return await ImportOrphansAsync(a);
                case "lizenz":
                    return License(a);
                case "lizenznutzung":
                    return await LicenseUsage.LicenseUsageCommand.RunAsync(args[1..], Console.Out);
                case "vorlagen":
                    return TemplatesExport(a);
                case "intune-paket":
                    return await IntunePackageAsync(a);
                default:
                    Console.Error.WriteLine($"Unbekannter Befehl „{command}“.\r\n\r\n{Help}");

                    return 2;
            }
        } catch (LoginRequiredException e) {
            Console.Error.WriteLine("Anmeldung: " + e.Message);

            return 4;
        } catch (Exception e) {
            return Fail(e.Message);
        }
    }

    /// <summary>
    /// Common failure path: the message goes to standard error and the exit code is 2.
    /// </summary>
    private static int Fail(string message) {
        Console.Error.WriteLine("FEHLER: " + message);

        return 2;
    }

    /// <summary>
    /// --bericht wins; otherwise reports go to an Admin-Kit folder under the user's Documents.
    /// </summary>
    private static string ReportDir(Args a)
        => a.Value("--bericht") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LorvaLin.Drive Admin-Kit");

    /// <summary>
    /// Saves the report under the command name plus local time as yyyyMMdd-HHmmss, prints it as
    /// Markdown with the saved location, and returns the exit code the report itself computed.
    /// </summary>
    private static int Finish(Report r, Args a, string name) {
        var dir = r.Save(ReportDir(a), $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}");
        Console.WriteLine(r.ToMarkdown());
        Console.WriteLine("Bericht: " + dir);

        return r.ExitCode;
    }

    /// <summary>
    /// Command-line values override the machine policy, each one independently, so --client-id
    /// alone still takes the tenant from policy. A blank result for either throws, which Main turns
    /// into exit code 2.
    /// </summary>
    private static (string cid, string tid) App(Args a) {
        var machine = new ConfigurationLoader(new WindowsRegistryReader())
            .Load().Machine;
        var cid = a.Value("--client-id") ?? machine.ClientId;
        var tid = a.Value("--tenant-id") ?? machine.TenantId;
        if (string.IsNullOrWhiteSpace(cid) || string.IsNullOrWhiteSpace(tid))
            throw new ArgumentException("App-Registrierung unbekannt: --client-id und --tenant-id angeben " +
                "oder Richtlinie „App-Registrierung“ setzen.");
        return (cid!, tid!);
    }

    /// <summary>
    /// Forces an interactive sign-in by requesting a Graph token; only the filled token cache
    /// matters, so the token itself is discarded.
    /// </summary>
    private static async Task<int> LoginAsync(Args a) {
        var (cid, tid) = App(a);
        var auth = new AdminAuth(cid, tid) { Interactive = true };
        await auth
            .TokenAsync("https://graph.microsoft.com", CancellationToken.None);
        Console.WriteLine("Angemeldet als " + auth.Account +
            ". Der Token-Cache (DPAPI) gilt auch für den Stresstest.");

        return 0;
    }

    /// <summary>
    /// Prints whatever SignOut returns in front of the deletion message; nothing here checks
    /// whether a login existed.
    /// </summary>
    private static int Logout() {
        Console.WriteLine($"{AdminAuth.SignOut()} Cache-Dateien gelöscht.");

        return 0;
    }

    /// <summary>
    /// Network probe first, then a full measurement against Graph, then optional quarter-hourly
    /// short measurements, and finally a verdict report that may compare against a saved baseline.
    /// </summary>
    private static async Task<int> ConnectionAsync(Args a) {
        var site = new Uri(a.Value("--website") ?? throw new ArgumentException("--website fehlt."));
        var (cid, tid) = App(a);
        var auth = new AdminAuth(cid, tid) { Interactive = a.Has("--interaktiv") };

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive on Ctrl+C and only cancels the token, so
        // interrupting the day profile still produces a report.
        Console.CancelKeyPress += (_, e) => {
            e.Cancel = true;
            cts.Cancel();
        };

        Console.WriteLine("Netzweg wird geprüft …");
        var net = await NetworkProbe.RunAsync(site.Host, cts.Token);
        using var target = new GraphConnectionTarget(auth, site, tid);
        // Defaults are 6 rounds, 100 small files and 20 MB for the large transfer; Int falls back
        // to them when an option is missing or not a number.
        var m = await new ConnectionCheck(target) {
                Progress = s => Console.WriteLine(s),
            }
            .MeasureAsync(a.Int("--runden", 6), a.Int("--kleine", 100),
                a.Int("--gross-mb", 20), cts.Token);

        // Stays null unless --tagesverlauf gives a positive number of hours; the full measurement
        // becomes its first entry.
        List<(DateTime, ConnectionMetrics)>? day = null;
        var stunden = a.Int("--tagesverlauf", 0);
        if (stunden > 0) {
            day = [(DateTime.Now, m),];
            var ende = DateTime.Now.AddHours(stunden);
            // A new round starts only while at least 15 minutes remain. With --tagesverlauf 1,
            // checks fall at about 0, 15 and 30 minutes plus measuring time and pass. The check
            // near 45 minutes fails once measuring took any time, which gives three short
            // measurements.
            while (DateTime.Now.AddMinutes(15) <= ende && !cts.IsCancellationRequested) {
                Console.WriteLine($"Nächste Kurzmessung um {DateTime.Now.AddMinutes(15):HH:mm} " +
                    "(Strg+C beendet den Tagesverlauf).");

                try {
                    await Task.Delay(TimeSpan.FromMinutes(15), cts.Token);
                    // Each short measurement uses a fresh target that is disposed at the end of
                    // the iteration, with 1 round, 20 small files and 5 MB.
                    using var t2 = new GraphConnectionTarget(auth, site, tid);
                    day.Add((DateTime.Now, await new ConnectionCheck(t2)
                        .MeasureAsync(1, 20, 5, cts.Token)));
                } catch (OperationCanceledException) {
                    break;
                }
            }
        }

        var vergleich = a.Value("--vergleich");
        // The comparison baseline is loaded only when --vergleich names a file.
        Baseline? baseline = vergleich is null ? null : Baseline.Load(vergleich);
        var r = ConnectionVerdict.Build(site.AbsoluteUri, m, net, baseline, day);
        // The saved baseline holds only the first full measurement, labelled with --standort or
        // the machine name; it goes to the report folder, and the location it returns is printed.
        if (a.Has("--baseline-speichern")) {
            var werte = new Baseline(a.Value("--standort") ?? Environment.MachineName, DateTime.UtcNow,
                    Environment.MachineName, m.AsCounters())
                .Save(ReportDir(a));
            Console.WriteLine("Ausgangsmessung gespeichert: " + werte);
        }

        return Finish(r, a, "verbindung");
    }

    /// <summary>
    /// Runs the local readiness checks. With --mit-anmeldung a Graph-based section is added, which
    /// needs the app registration and a SharePoint root.
    /// </summary>
    private static async Task<int> ReadinessAsync(Args a) {
        var lokal = new WindowsReadinessEnvironment();
        var hostInput = a.Value("--host-persistent")
            ?.ToLowerInvariant();

        // Only ja or nein, in any casing, set the flag; anything else, including a missing option,
        // leaves it null.
        bool? host = hostInput switch {
            "ja" => true,
            "nein" => false,
            _ => null,
        };
        var r = ReadinessCheck.Run(lokal,
            new ReadinessOptions { HostPersistent = host, TenantMigration = a.Has("--migration"), });
        if (a.Has("--mit-anmeldung")) {
            var (cid, tid) = App(a);
            var assignments = lokal.Configuration()
                .Drives
                .Select(d => (d.Label, d.Url))
                .ToList();
            var sp = assignments.Count > 0
                ? new Uri(assignments[0].Url)
                    .GetLeftPart(UriPartial.Authority)
                : a.Value("--sharepoint") ??
                    throw new ArgumentException("--sharepoint https://<tenant>.sharepoint.com angeben " +
                        "(keine Zuordnungen konfiguriert).");
            // Inserting at index 0 puts the sign-in section first in the report.
            r.Sections
                .Insert(0, await GraphReadiness.RunAsync(new AdminAuth(cid, tid) { Interactive = a.Has("--interaktiv"), },
                    cid, sp, assignments, CancellationToken.None));
        }

        return Finish(r, a, "bereitschaft");
    }

    /// <summary>
    /// Hands the stress test to its own executable; arguments pass through untouched, and its exit
    /// code becomes this command's.
    /// </summary>
    private static async Task<int> StressAsync(string[] passthrough) {
        if (!File.Exists(StressRun.ExePath))
            return Fail("LorvaLin.Drive.Stresstest.exe nicht im Ordner des Admin-Kits.");
        // Without shell execution the child runs in this console, and ArgumentList keeps each
        // argument separate, so values with spaces survive.
        var psi = new ProcessStartInfo(StressRun.ExePath) { UseShellExecute = false, }
            .WithArgs(passthrough);
        using var p = Process.Start(psi)!;
        await p.WaitForExitAsync();

        return p.ExitCode;
    }

    /// <summary>
    /// Builds a diagnostic archive for this machine, optionally for one user SID, covering --tage
    /// days with a default of 7; the with expression copies the sources and replaces only Days.
    /// </summary>
    private static int Diagnose(Args a) {
        var zip = DiagnosticPackage.Create(
            DiagnosticSources.ForThisMachine(AdminOps.CacheRoot(), a.Value("--sid")) with { Days = a.Int("--tage", 7), },
            a.Value("--ziel") ?? ReportDir(a), s => Console.WriteLine(s + " …"));
        Console.WriteLine("Diagnosepaket: " + zip);
        Console.WriteLine("Bitte vor dem Versand INHALT.md ansehen; Namen sind gehasht, Tokens entfernt.");

        return 0;
    }

    private static int TemplatesExport(Args a) {
        var directory = a.Value("--ziel") ?? Path.Combine(ReportDir(a), "Vorlagen");
        // Policy definitions come from the Admin-Kit folder if present, else from the installed
        // product folder; the value is null when neither exists.
        var policySource = new[] {
                Path.Combine(AppContext.BaseDirectory, "PolicyDefinitions"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LorvaLin.Drive",
                    "PolicyDefinitions"),
            }
            .FirstOrDefault(Directory.Exists);
        // Each exported template is listed with its relative path and purpose.
        foreach (var w in Templates.Export(directory, policySource)) Console.WriteLine(w.RelativePath + ": " + w.Purpose);

        Console.WriteLine("Vorlagen in " + directory);

        return 0;
    }

    private static async Task<int> IntunePackageAsync(Args a) {
        var input = a.Value("--paket");
        // --paket is required, and its absence returns 2 before anything is written.
        if (input is null) return Fail("--paket <ZIP oder Ordner des LorvaLin.Drive-Pakets> fehlt.");
        var output = a.Value("--ziel") ?? Path.Combine(ReportDir(a), "Intune-Paket");
        var request = new IntunePackage.Request(input, output, a.Value("--tool"), a.Has("--unsigniert-erlauben"));

        // Any non-zero result from the Intune step collapses to exit code 2.
        return await IntunePackage.RunAsync(request, Console.WriteLine) == 0 ? 0 : 2;
    }

    /// <summary>
    /// Agents must carry a valid signature unless --unsigniert-erlauben is given. The allowed
    /// program folders are either the single one from --programmordner or the defaults of a fresh
    /// instance.
    /// </summary>
    private static ServerRequirements Requirements(Args a) => new() {
        RequireSignature = !a.Has("--unsigniert-erlauben"),
        AllowedDirectories = a.Value("--programmordner") is { } p
            ? [p,]
            : new ServerRequirements().AllowedDirectories,
    };

    private static AdminChannel Channel(Args a) {
        // Elevation is checked before the session number, so a call without elevation fails even
        // with a valid --sitzung.
        if (!AdminOps.IsElevatedAdmin)
            throw new UnauthorizedAccessException("Der Admin-Kanal verlangt erhöhte Administratorrechte.");
        // A missing or non-numeric --sitzung falls back to -1 and throws; 0 is accepted as a
        // session number.
        var id = a.Int("--sitzung", -1);
        if (id < 0) throw new ArgumentException("--sitzung fehlt (ctd-admin sitzungen listet die Sitzungen).");

        return new(id, Requirements(a));
    }

    /// <summary>
    /// Queries the status of every session with an admin channel; unlike Channel, no elevation
    /// check runs here.
    /// </summary>
    private static async Task<int> SessionsAsync(Args a) {
        var ids = AdminChannel.Sessions();
        if (ids.Count == 0) {
            Console.WriteLine("Kein Agent mit Admin-Kanal gefunden.");

            return 0;
        }

        foreach (var id in ids) {
            var channel = new AdminChannel(id, Requirements(a));
            // Only the listed exception types are absorbed; any other error leaves the loop and
            // ends the command through Main with exit code 2.
            try {
                Console.WriteLine($"Sitzung {id}: {await channel.StatusAsync()}");
            } catch (Exception e) when (e is UnauthorizedAccessException or IOException or TimeoutException
                or OperationCanceledException or InvalidOperationException) {
                // Eine einzelne tote Sitzung macht die Übersicht nicht zunichte
                Console.WriteLine($"Sitzung {id}: nicht erreichbar – {e.Message}");
            }
        }

        // Returns 0 even when some sessions were unreachable.
        return 0;
    }

    /// <summary>
    /// --ids is split on commas with blanks trimmed and empty items dropped, so "a, ,b" becomes a
    /// and b. Without --auch-wartende only stuck entries are included.
    /// </summary>
    private static StopRequestDto Scope(Args a, bool withPaths) => new() {
        DriveLetter = a.Value("--laufwerk"),
        DriveId = a.Value("--drive-id"),
        Ids = a.Value("--ids")
            ?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        All = a.Has("--alle"),
        OnlyStuck = !a.Has("--auch-wartende"),
        WithPaths = withPaths,
        QuarantineRoot = a.Value("--quarantaene"),
        DiscardWithoutQuarantine = a.Has("--ohne-quarantaene"),
    };

    private static void PrintPreview(PreviewResult p) {
        // Sizes are shown in MB with one decimal in the current culture, e.g. 3145728 bytes prints
        // as 3.0 MB; a missing oldest timestamp leaves that field empty.
        Console.WriteLine($"Anzahl: {p.Count}, Größe: {p.Bytes / 1024d / 1024:N1} MB, " +
            $"Laufwerke: {string.Join(", ", p.Drives)}, " +
            $"ältester Eintrag: {p.OldestUtc?.ToLocalTime():dd.MM.yyyy HH:mm}");
        foreach (var (reason, n) in p.Reasons) Console.WriteLine($"  {reason}: {n}");
        foreach (var i in p.Items)
            Console.WriteLine($"  [{i.DriveLetter}] {i.LocalPath} ({StuckReasons.Text(i.Reason)}, {i.Bytes:N0} Bytes, " +
                $"{i.Attempts} Versuche)");
    }

    /// <summary>
    /// Read-only listing of all stuck entries; exit code 1 signals that some exist, 0 that none do.
    /// </summary>
    private static async Task<int> StuckAsync(Args a) {
        var channel = Channel(a);
        var p = await channel.PreviewAsync(new StopRequestDto { All = true, OnlyStuck = true, WithPaths = a.Has("--pfade"), });
        PrintPreview(p);
        var csv = a.Value("--csv");
        if (csv is not null) {
            // The CSV is written with a UTF-8 byte order mark and replaces an existing file.
            File.WriteAllText(csv, AdminChannel.ToCsv(p), new System.Text.UTF8Encoding(true));
            Console.WriteLine("CSV: " + csv);
        }

        return p.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Works in two steps: without --bestaetigung it only previews and returns 1, and with it the
    /// agent is asked to act on the same scope.
    /// </summary>
    private static async Task<int> EmergencyStopAsync(Args a) {
        var channel = Channel(a);
        var scope = Scope(a, a.Has("--pfade"));
        // One of the four selectors is required; the other flags alone do not define a scope.
        if (scope.DriveLetter is null && scope.DriveId is null && scope.Ids is null && !scope.All)
            return Fail("Umfang fehlt: --laufwerk, --drive-id, --ids oder --alle.");

        var p = await channel.PreviewAsync(scope);
        Console.WriteLine("Vorschau des Not-Aus:");
        PrintPreview(p);
        // Nothing matched, so there is nothing to confirm and the command succeeds.
        if (p.Count == 0) return 0;

        var confirmation = a.Value("--bestaetigung");
        if (confirmation is null) {
            Console.WriteLine("Nur Vorschau. Ausführen mit --bestaetigung " +
                $"\"VERWERFEN {p.Count}\" --begruendung \"…\". Alle Inhalte werden vorher in die " +
                "Quarantäne kopiert und geprüft.");

            return 1;
        }

        // The previewed count is sent with the confirmation text, e.g. a preview of 12 entries
        // asks for "VERWERFEN 12". Paths are dropped from the executing request, and a missing
        // reason is sent as an empty string.
        var r = await channel.EmergencyStopAsync(scope with { WithPaths = false }, p.Count, confirmation,
            a.Value("--begruendung") ?? "");
        if (!r.Ok) return Fail(r.Error ?? "Not-Aus abgebrochen.");

        Console.WriteLine($"Not-Aus ausgeführt: {r.Count} Einträge, {r.Bytes:N0} Bytes; Quarantäne: {r.Directory}");

        return 0;
    }

    private static async Task<int> ReimportAsync(Args a) {
        // Needs both --ordner and a session; the agent's counts of created and skipped files are
        // printed.
        var r = await Channel(a).ReimportAsync(a.Value("--ordner") ?? throw new ArgumentException("--ordner fehlt."));
        if (!r.Ok) return Fail(r.Error ?? "Re-Import fehlgeschlagen.");
        Console.WriteLine($"{r.Count} Dateien neu angelegt, {r.Skipped} übersprungen.");

        return 0;
    }

    private static int DeleteQuarantine(Args a) {
        // Elevation is checked here and returns exit code 2 rather than throwing; a missing
        // confirmation or reason is passed on as an empty string.
        if (!AdminOps.IsElevatedAdmin)
            return Fail("Endgültiges Löschen nur mit erhöhten Administratorrechten.");
        var r = AdminOps.DeleteQuarantine(a.Value("--ordner") ?? throw new ArgumentException("--ordner fehlt."),
            a.Value("--bestaetigung") ?? "", a.Value("--begruendung") ?? "");
        if (!r.Ok) return Fail(r.Error ?? "Abgebrochen.");
        Console.WriteLine($"Endgültig gelöscht: {r.Count} Dateien, {r.Bytes:N0} Bytes (Ereignis 3032).");

        return 0;
    }

    private static int FindOrphans() {
        // Scans the cache root for orphaned uploads per SID. Exit code 1 means at least one was
        // found and 0 means none; the journal flag only adds a note to that SID's line.
        var found = AdminOps.FindOrphans(AdminOps.CacheRoot());
        if (found.Count == 0) Console.WriteLine("Keine verwaisten Uploads auf diesem Host.");
        foreach (var (sid, n, bytes, journal) in found)
            Console.WriteLine($"{sid}: {n} Dateien, {bytes / 1024d / 1024:N1} MB" +
                (journal ? ", mit Journal bis 0.6.x" : ""));

        return found.Count == 0 ? 0 : 1;
    }

    private static int ExportOrphans(Args a) {
        if (!AdminOps.IsElevatedAdmin)
            return Fail("Export nur mit erhöhten Administratorrechten.");
        var share = a.Value("--freigabe") ?? throw new ArgumentException("--freigabe fehlt.");
        // A given --sid exports only that user; otherwise every SID found by a fresh scan is
        // exported.
        var sids = a.Value("--sid") is { } sid
            ? [sid,]
            : AdminOps.FindOrphans(AdminOps.CacheRoot())
                .Select(o => o.Sid)
                .ToList();

        // Failures are counted instead of aborting, so the remaining SIDs are still exported; any
        // failure makes the exit code 2.
        var failed = 0;
        foreach (var s in sids) {
            var r = AdminOps.ExportOrphans(AdminOps.CacheRoot(), s, share);
            Console.WriteLine(r.Ok ? $"{s}: {r.Count} Dateien exportiert nach {r.Directory}" : s + ": " + r.Error);
            if (!r.Ok) failed++;
        }

        return failed == 0 ? 0 : 2;
    }

    private static async Task<int> ImportOrphansAsync(Args a) {
        // --freigabe is optional and is passed as null when absent.
        var r = await Channel(a)
            .ImportOrphansAsync(a.Value("--freigabe"));
        if (!r.Ok) return Fail(r.Error ?? "Import fehlgeschlagen.");
        Console.WriteLine($"{r.Count} Dateien übernommen, {r.Skipped} übersprungen.");

        return 0;
    }

    private static int License(Args a) {
        // The tenant from machine policy feeds both the license service and the import; the
        // service is created with PersistTrial switched off.
        var tenant = new ConfigurationLoader(new WindowsRegistryReader()).Load().Machine.TenantId;
        using var svc = new DriveLicenseService(new DriveLicenseOptions {
            PersistTrial = false, ConfiguredTenant = () => tenant,
        });
        var import = a.Value("--import");
        if (import is not null) {
            // An existing file path is read as text; any other value is taken as the key itself.
            var text = System.IO.File.Exists(import)
                ? System.IO.File.ReadAllText(import)
                : import;
            // Ziel wählen: Standard alle Benutzer (LocalMachine), optional eigener Benutzer
            var scope = a.Has("--nur-benutzer")
                ? LicenseScope.User
                : LicenseScope.Machine;
            // Storing for all users needs elevation; --nur-benutzer avoids that requirement.
            if (scope == LicenseScope.Machine && !AdminOps.IsElevatedAdmin)
                return Fail("Für alle Benutzer speichern braucht erhöhte Administratorrechte " +
                    "(oder --nur-benutzer).");

            var result = LicenseImport.Import(svc, text, scope, tenant);
            Console.WriteLine(result.Message);
            // A failed import ends with 2 before any diagnostics are printed.
            if (!result.Success)
                return 2;
        }

        Console.WriteLine(svc.DiagnosticsSection());
        var state = svc.Current();
        // Exit code 3 when new drives are not allowed, 1 for TrialGrace, Notice or Grace, else 0;
        // for example, a Grace status that still allows new drives gives 1.
        return LicensePermissions.AllowsNewDrives(state.Status) ? state.Status is LicenseStatus.TrialGrace
            or LicenseStatus.Notice or LicenseStatus.Grace ? 1 : 0 : 3;
    }

    /// <summary>
    /// Adds each argument as its own list entry and returns the same instance, so StressAsync can
    /// chain it onto the initializer.
    /// </summary>
    private static ProcessStartInfo WithArgs(this ProcessStartInfo psi, IEnumerable<string> args) {
        foreach (var arg in args) psi.ArgumentList.Add(arg);

        return psi;
    }
}
