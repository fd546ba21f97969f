/*
 * Runs a stress test that puts load on a drive, or on a local folder in a dry run, and then checks
 * the result against an independent view, which is Microsoft Graph or the file system. MainAsync
 * parses the options and handles help, rule cleanup, logout, login and site inspection. Everything
 * else goes to RunCommandAsync, which dispatches to cleanup, resume or a full run. A full run
 * writes lauf.json before the load and erwartet.json after it. Repeat and resume depend on these
 * files from the earlier run's report folder. Most refusals return 2. The verification result
 * decides the remaining exit codes.
 */
using System.Diagnostics;
using System.Text.Json;
using LorvaLin.Drive.Stresstest;

internal static class StressProgram
{
    /// <summary>
    /// Shared by writing lauf.json in RunAsync and reading it back in LoadInfo, so both sides
    /// always use the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static async Task<int> MainAsync(string[] args)
    {
        Options o;
        // Only ArgumentException and FormatException count as usage errors: the message and the
        // usage text go to stderr and the exit code is 2. Any other exception from Parse
        // propagates.
        try { o = Options.Parse(args); }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(
                "LorvaLin.Drive.Stresstest – Belastung eines LorvaLin.Drive-Laufwerks mit unabhängiger Gegenprobe über Microsoft Graph\r\n\r\n" +
                "Aufruf:\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --laufwerk X: --ziel-url <URL der Bibliothek> [--dauer 30m] [--seed 4711]\r\n" +
                "      [--profil gemischt] [--word] [--stoerungen] [--parallel 4] [--zuordnungswechsel] [--bericht <Ordner>]\r\n" +
                "      [--arbeitsordner <Ordner>] [--warten-max 60m] [--datenrate 300] [--tempo 120] [--quelle-unc \\\\server\\freigabe\\…]\r\n" +
                "      [--ich-weiss-was-ich-tue]\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --trocken <lokaler Ordner> [--dauer 5m] [--profil …]   (ohne LorvaLin, Gegenprobe gegen das Dateisystem)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --fortsetzen <Lauf-ID> --laufwerk X: --ziel-url <URL>  (nur Gegenprobe eines Laufs)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --wiederholen <Lauf-ID> …                               (gleiche Einstellungen, neuer Lauf)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --aufraeumen <Lauf-ID> --laufwerk X: --ziel-url <URL>   (löscht X:\\_stress\\<Lauf-ID>)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --zielinfo <URL der Website>                      (nur lesend: Bibliotheken, Spalten, Markierung)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --anmelden                                         (einmal im Browser anmelden, Cache füllen)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --abmelden                                         (Token-Cache des Werkzeugs löschen)\r\n\r\n" +
                "Profile: klein | gross | office | gemischt | boese | massenkopie | abmeldung | notaus\r\n" +
                "notaus (nur VM, erhöhte Rechte, Richtlinie „Not-Aus erlauben“): --gesperrt <Ordner> [--anzahl 20000]; erzeugt hängende Uploads,\r\n" +
                "löst den Not-Aus über den Admin-Kanal aus und prüft die Quarantäne per SHA-256 gegen Manifest und Soll.\r\n" +
                "massenkopie: kopiert --vielfaches (Standard 10) mal das Cache-Budget des Agenten (über die Pipe) bzw. --datenmenge <GB>;\r\n" +
                "„Datenträger voll“ gilt dort als erwartete Antwort. Gemessen werden Bremse, gemeldeter freier Platz und abgelehnte Schreibvorgänge.\r\n" +
                "--quelle-unc: Kopien „von außen“ kommen von dieser Freigabe (z. B. umgeleiteter Ordner Dokumente); das Werkzeug legt dort nur\r\n" +
                "_ctd-stresstest-quelle\\<Lauf-ID>\\ an. Empfohlen für das Profil abmeldung auf Terminalservern mit Ordnerumleitung.\r\n" +
                "Drosselung gegen ein Laufwerk (Standard): höchstens 300 MB je Minute insgesamt und 120 Vorgänge je Minute und Faden\r\n" +
                "(--datenrate, --tempo; 0 = unbegrenzt). Sonst schreibt das Profil gemischt in Minuten mehr, als SharePoint in einer Stunde aufnimmt.\r\n" +
                "Sicherheitssperre: läuft nur, wenn die Ziel-URL „CTD-Stresstest“ enthält UND im Stamm des Laufwerks „_STRESSTEST-ZIEL.txt“ liegt.\r\n" +
                "Gearbeitet wird ausschließlich unter X:\\_stress\\<Lauf-ID>\\.\r\n" +
                "Anmeldung: zuerst still aus dem eigenen Token-Cache (%LOCALAPPDATA%\\LorvaLin.Drive.Stresstest, DPAPI), sonst im Browser.\r\n" +
                "Läufe über 1 Stunde und Läufe ohne angemeldeten Benutzer melden sich nie im Browser an: ohne gültigen Token Abbruch beim Start.\r\n" +
                "Exit-Codes: 0 grün, 1 gelb, 3 rot, 2 Sicherheitssperre bzw. Aufruffehler, 4 keine gültige Anmeldung.");
            return 2;
        }

        // Reached only after a successful parse. Unlike the parse-error path, this writes the
        // usage text to stdout and returns 0.
        if (o.Help || args.Length == 0)
        {
            Console.WriteLine(
                "LorvaLin.Drive.Stresstest – Belastung eines LorvaLin.Drive-Laufwerks mit unabhängiger Gegenprobe über Microsoft Graph\r\n\r\n" +
                "Aufruf:\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --laufwerk X: --ziel-url <URL der Bibliothek> [--dauer 30m] [--seed 4711]\r\n" +
                "      [--profil gemischt] [--word] [--stoerungen] [--parallel 4] [--zuordnungswechsel] [--bericht <Ordner>]\r\n" +
                "      [--arbeitsordner <Ordner>] [--warten-max 60m] [--datenrate 300] [--tempo 120] [--quelle-unc \\\\server\\freigabe\\…]\r\n" +
                "      [--ich-weiss-was-ich-tue]\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --trocken <lokaler Ordner> [--dauer 5m] [--profil …]   (ohne LorvaLin, Gegenprobe gegen das Dateisystem)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --fortsetzen <Lauf-ID> --laufwerk X: --ziel-url <URL>  (nur Gegenprobe eines Laufs)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --wiederholen <Lauf-ID> …                               (gleiche Einstellungen, neuer Lauf)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --aufraeumen <Lauf-ID> --laufwerk X: --ziel-url <URL>   (löscht X:\\_stress\\<Lauf-ID>)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --zielinfo <URL der Website>                      (nur lesend: Bibliotheken, Spalten, Markierung)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --anmelden                                         (einmal im Browser anmelden, Cache füllen)\r\n" +
                "  LorvaLin.Drive.Stresstest.exe --abmelden                                         (Token-Cache des Werkzeugs löschen)\r\n\r\n" +
                "Profile: klein | gross | office | gemischt | boese | massenkopie | abmeldung | notaus\r\n" +
                "notaus (nur VM, erhöhte Rechte, Richtlinie „Not-Aus erlauben“): --gesperrt <Ordner> [--anzahl 20000]; erzeugt hängende Uploads,\r\n" +
                "löst den Not-Aus über den Admin-Kanal aus und prüft die Quarantäne per SHA-256 gegen Manifest und Soll.\r\n" +
                "massenkopie: kopiert --vielfaches (Standard 10) mal das Cache-Budget des Agenten (über die Pipe) bzw. --datenmenge <GB>;\r\n" +
                "„Datenträger voll“ gilt dort als erwartete Antwort. Gemessen werden Bremse, gemeldeter freier Platz und abgelehnte Schreibvorgänge.\r\n" +
                "--quelle-unc: Kopien „von außen“ kommen von dieser Freigabe (z. B. umgeleiteter Ordner Dokumente); das Werkzeug legt dort nur\r\n" +
                "_ctd-stresstest-quelle\\<Lauf-ID>\\ an. Empfohlen für das Profil abmeldung auf Terminalservern mit Ordnerumleitung.\r\n" +
                "Drosselung gegen ein Laufwerk (Standard): höchstens 300 MB je Minute insgesamt und 120 Vorgänge je Minute und Faden\r\n" +
                "(--datenrate, --tempo; 0 = unbegrenzt). Sonst schreibt das Profil gemischt in Minuten mehr, als SharePoint in einer Stunde aufnimmt.\r\n" +
                "Sicherheitssperre: läuft nur, wenn die Ziel-URL „CTD-Stresstest“ enthält UND im Stamm des Laufwerks „_STRESSTEST-ZIEL.txt“ liegt.\r\n" +
                "Gearbeitet wird ausschließlich unter X:\\_stress\\<Lauf-ID>\\.\r\n" +
                "Anmeldung: zuerst still aus dem eigenen Token-Cache (%LOCALAPPDATA%\\LorvaLin.Drive.Stresstest, DPAPI), sonst im Browser.\r\n" +
                "Läufe über 1 Stunde und Läufe ohne angemeldeten Benutzer melden sich nie im Browser an: ohne gültigen Token Abbruch beim Start.\r\n" +
                "Exit-Codes: 0 grün, 1 gelb, 3 rot, 2 Sicherheitssperre bzw. Aufruffehler, 4 keine gültige Anmeldung.");
            return 0;
        }

        // Checked on the raw arguments, before logout and login. It removes the disruption rules
        // and exits without any safety check or Graph connection.
        if (args.Contains("--stoerungen-aufraeumen", StringComparer.OrdinalIgnoreCase))
        {
            Disruptions.CleanupRules(Console.WriteLine);
            return 0;
        }
        if (o.Logout)
        {
            // Clear returns how many entries it removed, so 0 means there was no cache to delete.
            Console.WriteLine(ToolTokenCache.Clear() > 0
                ? $"Abgemeldet: Token-Cache des Werkzeugs gelöscht ({ToolTokenCache.Directory})."
                : "Kein Token-Cache des Werkzeugs vorhanden.");
            return 0;
        }

        try
        {
            // Login and site inspection need only the client and tenant IDs, not a drive or the
            // safety lock, and both return before RunCommandAsync.
            if (o.Login || o.SiteCheck != null)
            {
                (var clientId, var tenantId) = GraphTarget.DiscoverIds(o);
                if (clientId == null || tenantId == null)
                {
                    Console.Error.WriteLine("Client- bzw. Tenant-ID nicht gefunden (Richtlinie, %ProgramData%\\LorvaLin.Drive\\config.json oder --client-id/--tenant-id).");
                    return 2;
                }
                // The login result is returned unchanged as the exit code. Site inspection may
                // prompt in the browser only if the options and UserPresent both allow it.
                if (o.Login) return await GraphTarget.LoginAsync(clientId, tenantId, Console.WriteLine, CancellationToken.None);
                return await GraphTarget.InspectSiteAsync(clientId, tenantId, o.SiteCheck!,
                    o.InteractiveLoginAllowed(UserPresent), Console.WriteLine, CancellationToken.None);
            }
            return await RunCommandAsync(o);
        }
        catch (LoginRequiredException ex)
        {
            // Bewusst: ohne erlaubte Browser-Anmeldung wird abgebrochen statt nachgefragt.
            Console.Error.WriteLine("Anmeldung: " + ex.Message);
            return LoginRequiredException.ExitCode;
        }
    }

    /// <summary>Läuft der Prozess interaktiv in einer Benutzersitzung? Nur dann kommt eine
    /// Anmeldung im Browser überhaupt in Frage.</summary>
    internal static bool UserPresent =>
        Environment.UserInteractive && Process.GetCurrentProcess().SessionId != 0;

    /// <summary>
    /// Applies the settings of a repeated run, rejects profiles that are not yet available and
    /// installs the Ctrl+C handler. It then dispatches in a fixed order: cleanup first, then
    /// resume, then a full run. Only the full run receives the cancellation token.
    /// </summary>
    private static async Task<int> RunCommandAsync(Options o)
    {
        // Wiederholung: die Einstellungen des alten Laufs übernehmen, ohne seine Gegenprobe zu berühren.
        if (o.Repeat != null)
        {
            // The old run's lauf.json is looked up in --bericht if given, otherwise in the default
            // report folder named after the old run ID.
            var old = LoadInfo(o.ReportDir ?? DefaultReportDir(o.Repeat));
            o.Seed = old.Seed;
            o.Profile = Options.ParseProfile(old.Profile);
            o.Duration = old.Duration;
            o.Parallel = old.Parallel;
            o.Word = old.Word;
            o.Disruptions = old.Disruptions;
            // Drive, target URL and dry-run folder fall back to the old values only when they are
            // not given, so a repeat can point at another drive. Seed, profile, duration,
            // parallelism, word and disruptions are always taken from the old run.
            o.Drive ??= old.Drive;
            o.TargetUrl ??= old.TargetUrl;
            o.DryRunFolder ??= old.DryRunFolder;
            o.ReportDir = null;   // der neue Lauf bekommt seinen eigenen Bericht
            Console.WriteLine($"Wiederholung von {o.Repeat}: Startwert {o.Seed}, Profil {old.Profile}, Dauer {o.Duration}.");
        }

        // Profile, die noch nicht verfügbar sind, werden mit einer Meldung abgewiesen.
        var later = Profiles.NotYetAvailable(o.Profile);
        // NotYetAvailable returns a message for a profile that cannot run yet, which ends the call
        // with exit code 2.
        if (later != null) { Console.Error.WriteLine(later); return 2; }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // On the first Ctrl+C, e.Cancel keeps the process alive so the load can stop and
            // verification can still run. A second press returns before e.Cancel is set, so the
            // default termination happens.
            if (cts.IsCancellationRequested) return;
            e.Cancel = true;
            Console.WriteLine("Strg+C: Last wird beendet, danach folgt die Gegenprobe …");
            cts.Cancel();
        };

        // Cleanup and resume do not get cts.Token. Ctrl+C during them only sets e.Cancel without
        // stopping their work.
        if (o.Cleanup != null) return await CleanupAsync(o);
        if (o.Resume != null) return await ResumeAsync(o);
        return await RunAsync(o, cts.Token);
    }

    /// <summary>
    /// Relative to the current working directory. Example: run ID R in C:\work gives
    /// C:\work\stresstest\R, so repeat and resume started elsewhere need --bericht.
    /// </summary>
    private static string DefaultReportDir(string runId) =>
        Path.Combine(Environment.CurrentDirectory, "stresstest", runId);

    /// <summary>
    /// Default work folder: %LOCALAPPDATA%\LorvaLin.Drive.Stresstest\&lt;run ID&gt;.
    /// </summary>
    private static string DefaultWorkDir(string runId) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorvaLin.Drive.Stresstest", runId);

    private static RunInfo LoadInfo(string reportDir)
    {
        // The FileNotFoundException is not caught in MainAsync, so a missing lauf.json ends the
        // process with an unhandled exception rather than an exit code.
        var file = Path.Combine(reportDir, "lauf.json");
        if (!File.Exists(file)) throw new FileNotFoundException("lauf.json nicht gefunden: " + file + " (ggf. --bericht angeben).");
        return JsonSerializer.Deserialize<RunInfo>(File.ReadAllText(file), Json)!;
    }

    private static string? CheckSafety(Options o)
    {
        // A dry run only checks the local folder. Otherwise the drive is required and gets a
        // trailing backslash, so "X:" is checked as the root "X:\".
        if (o.IsDryRun) return SafetyLock.CheckDryRun(o.DryRunFolder);
        if (o.Drive == null) return "Kein Laufwerk angegeben (--laufwerk X:).";
        return SafetyLock.Check(o.TargetUrl, o.Drive + "\\");
    }

    private static bool Confirm(Options o, string what)
    {
        // --ich-weiss-was-ich-tue and dry runs skip the prompt. Otherwise only the exact,
        // case-sensitive input "JA" after trimming continues. "ja", an empty line or end of input
        // (null) all count as no.
        if (o.IKnowWhatIAmDoing || o.IsDryRun) return true;
        Console.WriteLine();
        Console.WriteLine("ACHTUNG: " + what);
        Console.Write("Zum Fortfahren „JA“ eintippen: ");
        return string.Equals(Console.ReadLine()?.Trim(), "JA", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when the IDs are missing, and every caller maps that null to exit code 2.
    /// Whether a browser login may happen depends on the options and UserPresent.
    /// </summary>
    private static async Task<GraphTarget?> ConnectAsync(Options o, string runId, CancellationToken ct)
    {
        (var clientId, var tenantId) = GraphTarget.DiscoverIds(o);
        if (clientId == null || tenantId == null)
        {
            Console.Error.WriteLine(
                "Client- bzw. Tenant-ID nicht gefunden (Richtlinie, %ProgramData%\\LorvaLin.Drive\\config.json oder --client-id/--tenant-id).");
            return null;
        }
        return await GraphTarget.ConnectAsync(clientId, tenantId, o.TargetUrl!, runId,
            o.InteractiveLoginAllowed(UserPresent), ct);
    }

    private static async Task<int> RunAsync(Options o, CancellationToken ct)
    {
        var sperre = CheckSafety(o);
        if (sperre != null) { Console.Error.WriteLine("Sicherheitssperre: " + sperre); return 2; }

        // The run ID is derived from the seed and names both the working folder _stress\<run ID>
        // and the default report and work folders.
        var runId = RunContext.NewRunId(o.Seed);
        var root = o.IsDryRun ? Path.GetFullPath(o.DryRunFolder!) : o.Drive + "\\";

        GraphTarget? graph = null;
        if (!o.IsDryRun)
        {
            // Connection and marker check use CancellationToken.None, so Ctrl+C does not interrupt
            // them.
            graph = await ConnectAsync(o, runId, CancellationToken.None);
            if (graph == null) return 2;
            // This is the second half of the safety lock: CheckSafety checks locally, while here
            // the marker must also be in the SharePoint library root. Each early return disposes
            // the Graph connection.
            if (!await graph.MarkerExistsAsync(CancellationToken.None))
            {
                Console.Error.WriteLine($"Sicherheitssperre: In SharePoint fehlt „{"_STRESSTEST-ZIEL.txt"}“ im Stamm der Bibliothek {o.TargetUrl}.");
                graph.Dispose();
                return 2;
            }
        }

        // The prompt comes only after every check has passed, so the user confirms only a target
        // that has already been checked.
        if (!Confirm(o, $"Der Stresstest schreibt und löscht {o.Duration} lang unter {Path.Combine(root, "_stress", runId)} (Profil {o.Profile})."))
        {
            Console.WriteLine("Abgebrochen.");
            graph?.Dispose();
            return 2;
        }

        // Both are made absolute so that lauf.json records paths that resume can use from any
        // working directory. A given --arbeitsordner gets the run ID appended.
        var reportDir = Path.GetFullPath(o.ReportDir ?? DefaultReportDir(runId));
        var workDir = Path.GetFullPath(o.WorkDir != null ? Path.Combine(o.WorkDir, runId) : DefaultWorkDir(runId));
        using var run = new RunContext(o, runId, root, reportDir, workDir);

        // Written before any load starts, so repeat can find these settings even if the load is
        // cut short. The profile is stored in lower case for Options.ParseProfile to read back.
        // Nothing in this method creates reportDir, so it must already exist at this point.
        File.WriteAllText(Path.Combine(reportDir, "lauf.json"), JsonSerializer.Serialize(new RunInfo(
            runId, o.Seed, o.Profile.ToString().ToLowerInvariant(), o.Duration, o.Parallel, o.Word, o.Disruptions,
            o.Drive, o.TargetUrl, o.DryRunFolder, workDir, reportDir, DateTime.Now), Json));

        // RunRoot is created before any worker or monitor starts.
        Directory.CreateDirectory(run.RunRoot);
        run.Note($"Lauf {runId}: Profil {o.Profile}, Startwert {o.Seed}, {o.Parallel} Faden/Fäden, Dauer {o.Duration}, Ziel {run.RunRoot}.");
        if (o.Profile == Profile.Abmeldung)
            run.Note("Profil „abmeldung“: Während große Dateien hochgeladen werden, abmelden und an einem anderen Host anmelden; danach mit --fortsetzen " + runId + " die Gegenprobe ausführen.");

        // Sampling goes on through load and verification. It stops only at metrics.Dispose after
        // verification, and its samples go into the report.
        var metrics = new Metrics(run);
        metrics.Start();
        Disruptions? disruptions = null;
        // Disruptions run only with --stoerungen and never in a dry run. They receive the host of
        // the target URL, or null without one.
        if (o.Disruptions && !o.IsDryRun)
        {
            disruptions = new Disruptions(run, o.Seed, o.TargetUrl != null ? new Uri(o.TargetUrl).Host : null);
            disruptions.Start();
        }
        // The linked source ends the load when the duration expires or on Ctrl+C, whichever comes
        // first.
        using (var load = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            load.CancelAfter(o.Duration);

            // Beim Profil massenkopie begleitet ein Monitor die Last.
            using var massCopy = o.Profile == Profile.Massenkopie ? MassCopyMonitor.Start(run, load) : null;

            // Mit --zuordnungswechsel läuft ein zweiter Strom, der in Abständen Aktualisierungen der
            // Zuordnungen anstößt; wegen der 30-s-Sperre übersprungene zählt das Werkzeug.
            var mappingTask = o.MappingChanges && !o.IsDryRun
                ? Task.Run(() => MappingChangesAsync(run, o.Seed, load.Token))
                : Task.CompletedTask;

            // Notaus runs one dedicated runner instead of workers. Otherwise workers 1 to Parallel
            // each get seed + i * 7919: seed 4711 with two workers gives 12630 and 20549. Parallel
            // 0 starts no workers, so the load ends at once.
            await Task.WhenAll(o.Profile == Profile.Notaus
                ? [Task.Run(() => NotausRunner.RunAsync(run, load.Token))]
                : Enumerable.Range(1, o.Parallel)
                    .Select(i => Task.Run(() => new Worker(run, i, o.Seed + i * 7919).RunAsync(load.Token))).ToArray());
            // The mass-copy monitor is finished once all load tasks are done, and the mapping task
            // is awaited after that. Both stop on the same load token.
            massCopy?.Finish();
            await mappingTask;
        }

        // --- Last fertig. Ab hier folgen Gegenprobe und Bericht. ---
        run.EndedUtc = DateTime.UtcNow;
        // Disruptions end before erwartet.json is written and before verification, so the check
        // itself runs without them.
        disruptions?.Dispose();
        // UTF-8 without BOM. ResumeAsync reads this file back, so a run killed before this point
        // cannot be resumed.
        File.WriteAllText(Path.Combine(reportDir, "erwartet.json"), run.State.ToJson(), new System.Text.UTF8Encoding(false));
        run.Note($"Last beendet: {run.Counts.Values.Sum():N0} Vorgänge, {run.UnexpectedErrors.Count} unerwartete Fehler.");

        VerifyResult result;
        // With the abmeldung profile the user is still switching hosts, so verification is
        // deferred to --fortsetzen. --no-verify skips it entirely.
        if (o.NoVerify || o.Profile == Profile.Abmeldung)
        {
            result = new VerifyResult { Skipped = true };
            run.Note("Gegenprobe nicht ausgeführt" + (o.Profile == Profile.Abmeldung ? " (Profil abmeldung: später mit --fortsetzen)." : "."));
        }
        else
        {
            // A dry run compares against the local run folder and does not wait for a queue. A
            // drive run compares through Graph and first waits for the queue.
            ITargetView view = o.IsDryRun ? new FileSystemView(run.RunRoot) : graph!;
            result = await Verifier.RunAsync(run, view, waitForQueue: !o.IsDryRun, CancellationToken.None);
        }

        metrics.Dispose();
        graph?.Dispose();
        // Report.Write returns the paths of the text and JSON reports. The exit code comes from
        // the verification result together with the run.
        var (txt, json) = Report.Write(run, result, metrics.Samples);
        var ampel = result.Ampel(run);
        Console.WriteLine();
        Console.WriteLine("Ampel: " + ampel);
        Console.WriteLine("Bericht: " + txt);
        Console.WriteLine("         " + json);
        return result.ExitCode(run);
    }

    /// <summary>
    /// Command-line drive, URL and dry-run folder override the stored values. Seed, profile and
    /// duration always come from lauf.json, and the safety lock is checked again before any access.
    /// </summary>
    private static async Task<int> ResumeAsync(Options o)
    {
        var reportDir = Path.GetFullPath(o.ReportDir ?? DefaultReportDir(o.Resume!));
        var info = LoadInfo(reportDir);
        o.Drive ??= info.Drive;
        o.TargetUrl ??= info.TargetUrl;
        o.DryRunFolder ??= info.DryRunFolder;
        o.Seed = info.Seed;
        o.Profile = Options.ParseProfile(info.Profile);
        o.Duration = info.Duration;
        var sperre = CheckSafety(o);
        if (sperre != null) { Console.Error.WriteLine("Sicherheitssperre: " + sperre); return 2; }

        var root = o.IsDryRun ? Path.GetFullPath(o.DryRunFolder!) : o.Drive + "\\";
        using var run = new RunContext(o, info.RunId, root, reportDir, info.WorkDir);
        // Replaces the run's expected state with the one saved after the original load, so
        // verification compares against what that run wrote.
        run.State = ExpectedState.FromJson(File.ReadAllText(Path.Combine(reportDir, "erwartet.json")));
        // The end time is the moment of resuming, not the original end of the load.
        run.EndedUtc = DateTime.UtcNow;
        run.Note("Gegenprobe zu Lauf " + info.RunId + " (fortgesetzt).");

        // The finally block disposes the connection on every path, including the early return when
        // connecting failed.
        GraphTarget? graph = o.IsDryRun ? null : await ConnectAsync(o, info.RunId, CancellationToken.None);
        try
        {
            if (!o.IsDryRun && graph == null) return 2;
            ITargetView view = o.IsDryRun ? new FileSystemView(run.RunRoot) : graph!;
            var result = await Verifier.RunAsync(run, view, waitForQueue: !o.IsDryRun, CancellationToken.None);
            // A resumed check has no metrics, so the report gets an empty sample list.
            var (txt, _) = Report.Write(run, result, []);
            var ampel = result.Ampel(run);
            Console.WriteLine("Ampel: " + ampel);
            Console.WriteLine("Bericht: " + txt);
            return result.ExitCode(run);
        }
        finally { graph?.Dispose(); }
    }

    /// <summary>Stößt in zufälligen Abständen von 60 bis 300 Sekunden Aktualisierungen der Zuordnungen
    /// beim Agenten an und zählt, wie oft die 30-s-Sperre eine davon übersprang.</summary>
    private static async Task MappingChangesAsync(RunContext run, int seed, CancellationToken ct)
    {
        // XOR with 0x5A5A separates this stream from the workers' seeds while keeping it
        // repeatable: the same seed always gives the same delays.
        var rng = new Random(seed ^ 0x5A5A);
        var accepted = 0;
        var refused = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Next(60, 300) excludes its upper bound, so each delay is between 60 and 299
                // whole seconds. Cancelling during a delay throws OperationCanceledException,
                // which is caught below, so the summary note is always written.
                await Task.Delay(TimeSpan.FromSeconds(rng.Next(60, 300)), ct).ConfigureAwait(false);
                var reply = AgentPipe.Send("RefreshMappings");
                // Counts every request sent, including those the agent refused. A null reply never
                // counts as refused.
                accepted++;
                if (reply != null && reply.Contains("30 Sekunden", StringComparison.Ordinal)) refused++;
            }
        }
        catch (OperationCanceledException) { }
        run.Note($"--zuordnungswechsel: {accepted} Aktualisierungen der Zuordnungen ausgelöst ({refused} wegen der 30-s-Sperre übersprungen).");
    }

    private static async Task<int> CleanupAsync(Options o)
    {
        var sperre = CheckSafety(o);
        if (sperre != null) { Console.Error.WriteLine("Sicherheitssperre: " + sperre); return 2; }
        var root = o.IsDryRun ? Path.GetFullPath(o.DryRunFolder!) : o.Drive + "\\";
        var dir = Path.Combine(root, "_stress", o.Cleanup!);
        // The run ID is rejected if it contains a backslash or "..", is rooted, or IsInsideRun
        // fails, so only a single folder directly under _stress can be deleted.
        if (!SafetyLock.IsInsideRun(dir, dir + "\\x") || o.Cleanup!.Contains('\\') || o.Cleanup.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(o.Cleanup))
        { Console.Error.WriteLine("Ungültige Lauf-ID."); return 2; }
        // A missing folder is not an error and returns 0.
        if (!Directory.Exists(dir)) { Console.WriteLine("Nichts zu tun: " + dir + " gibt es nicht."); return 0; }
        if (!Confirm(o, dir + " wird mit allem Inhalt gelöscht.")) return 2;
        // Deletes recursively, with everything in it.
        Directory.Delete(dir, true);
        Console.WriteLine("Gelöscht: " + dir);
        // Keeps the method async although nothing else in it awaits.
        await Task.CompletedTask;
        return 0;
    }
}
