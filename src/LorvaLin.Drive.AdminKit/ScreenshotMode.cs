/*
 * Produces the Admin-Kit screenshots and HTML reports without user input, using fixed content in
 * place of live lookups. Both entry points first call Ui.UseDemo and pin Report.Clock and
 * Report.DefaultHost, so dialogs stay silent and every report carries the same time and host.
 * RunExpress writes two reports for an Express-edition license. Run shows the main window
 * off-screen, opens each tool in turn, lets Fill write fixed texts into the tool's view and
 * captures it through ScreenshotKit, then writes three reports. DemoEnvironment answers the
 * readiness check's registry, volume and license questions with constants. A caught exception is
 * written to fehler-adminkit.txt and the method returns 1.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LorvaLin.Drive.AdminKit.LicenseUsage;
using LorvaLin.Drive.AdminKit.Views;
using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.Screenshots;
using Microsoft.Win32;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Erzeugt die Screenshots des Admin-Kits ohne Eingabe, ohne Netzwerk und ohne Microsoft Graph.
/// </summary>
internal static class ScreenshotMode
{
    /// <summary>
    /// Tenant ends up in Machine and in every DemoUsage result, so settings and usage reports name
    /// the same tenant.
    /// </summary>
    private const string Tenant = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee";
    private const string Client = "11111111-2222-3333-4444-555555555555";

    /// <summary>
    /// DateTimeKind.Local makes ToUniversalTime and new DateTimeOffset(Now) apply the generating
    /// machine's offset, so the UTC values in the output depend on that machine's time zone.
    /// </summary>
    private static readonly DateTime Now = new(2026, 10, 26, 10, 15, 0, DateTimeKind.Local);

    /// <summary>
    /// One shared instance: Ui.UseDemo hands it to the kit, and DemoEnvironment.Configuration hands
    /// it to the readiness check, so both see the same cache root and shares.
    /// </summary>
    private static readonly MachineSettings Machine = new()
    {
        ClientId = Client,
        TenantId = Tenant,
        CacheRoot = @"D:\LorvaLinCache",
        OrphanShare = @"\\fileserver\lorvalin-verwaist$",
        QuarantineRoot = @"\\fileserver\lorvalin-quarantaene$"
    };

    /// <summary>Express, gültige kundengebundene Lizenz: Lizenznutzung und Bereitschaftscheck als Bericht.</summary>
    public static int RunExpress(string folder)
    {
        // With explicit shutdown, closing windows does not end the WPF application, so the caller
        // keeps control of when the process exits.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            // Sets Silent, so Error and Info show nothing and Confirm returns false. Ui.Machine
            // and ReportDirectory then return these values instead of reading the registry. A
            // later first read of Ui.LicenseUsage also yields defaults.
            Ui.UseDemo(Machine, @"C:\Users\emuster\Documents\LorvaLin.Drive Admin-Kit");
            // Pinning the clock and host makes repeated runs produce identical report headers.
            Report.Clock = () => Now;
            Report.DefaultHost = () => "RDS-01";
            var reports = Path.Combine(folder, "berichte-html");
            Directory.CreateDirectory(reports);

            var license = ExpressLicense();
            // Six minimum users and no seat count in the usage result, so RecordsRead becomes 6 ×
            // 95 = 570.
            var usage = LicenseUsageReport.Build(DemoUsage(users: 6, seats: null), license);
            File.WriteAllText(Path.Combine(reports, "express-20-lizenznutzung.html"), usage.ToHtml());

            // LicenseOverride makes License() return the Express license. PolicyDrives adds the
            // single policy drive S to the configuration.
            var environment = new DemoEnvironment { LicenseOverride = license, PolicyDrives = true };
            var readiness = ReadinessCheck.Run(environment,
                new ReadinessOptions { HostPersistent = true });
            File.WriteAllText(Path.Combine(reports, "express-21-bereitschaftscheck.html"), readiness.ToHtml());
            return 0;
        }
        catch (Exception exception)
        {
            // The error file goes into the folder root, not into berichte-html, and the exit code
            // 1 tells the caller the run failed.
            File.WriteAllText(Path.Combine(folder, "fehler-adminkit.txt"), exception.ToString());
            return 1;
        }
    }

    /// <summary>Gültige kundengebundene Lizenz der Ausgabe Express.</summary>
    private static LorvaLin.Drive.Core.Licensing.LicenseState ExpressLicense() => new LorvaLin.Drive.Core.Licensing.LicenseState(
        LorvaLin.Drive.Core.Licensing.LicenseStatus.Valid,
        Subject: null,
        Features: Array.Empty<LorvaLin.Drive.Core.Licensing.FeatureFlag>(),
        ExpiresUtc: new DateTimeOffset(2027, 8, 22, 22, 0, 0, TimeSpan.Zero),
        Message: "Die Lizenz ist gültig.") { Customer = "Musterfirma GmbH" } with
    {
        // The with expression copies the record built above, including Customer, and sets only
        // Edition. The second result of Parse is discarded.
        Edition = LorvaLin.Drive.Core.Licensing.LicenseEditions.Parse("Express", out _)
    };

    /// <summary>
    /// Full run: screenshots of every tool window, followed by three HTML reports.
    /// </summary>
    public static int Run(string folder)
    {
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            // Nichts darf an einen TokenCacheStore oder an die Anmeldung greifen.
            Ui.UseDemo(Machine, @"C:\Users\emuster\Documents\LorvaLin.Drive Admin-Kit");
            Report.Clock = () => Now;
            Report.DefaultHost = () => "RDS-01";

            // Images are written into folder, and the second argument names the kit's index file
            // there.
            var kit = new ScreenshotKit(folder, "index-adminkit.tsv");
            var reports = Path.Combine(folder, "berichte-html");
            Directory.CreateDirectory(reports);

            // The readiness report is built once, before the windows. The ReadinessView grid and
            // the written HTML therefore show the same results.
            var readiness = ReadinessCheck.Run(new DemoEnvironment(),
                new ReadinessOptions { HostPersistent = true });
            var connection = ConnectionReport();
            var usage = UsageReport();

            // Capturing happens before any report is written, so an exception during capture
            // leaves no HTML reports, only the error file.
            Windows(kit, readiness);

            File.WriteAllText(Path.Combine(reports, "adminkit-bericht-verbindungspruefung.html"), connection.ToHtml());
            File.WriteAllText(Path.Combine(reports, "adminkit-bericht-bereitschaftscheck.html"), readiness.ToHtml());
            File.WriteAllText(Path.Combine(reports, "adminkit-bericht-lizenznutzung.html"), usage.ToHtml());
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(folder, "fehler-adminkit.txt"), exception.ToString());
            return 1;
        }
    }

    // ---------------------------------------------------------------- Fenster

    private static void Windows(ScreenshotKit kit, Report readiness)
    {
        // Left and Top far outside any screen keep the window invisible, ShowActivated false keeps
        // it from taking focus, and Manual start location makes WPF honour Left and Top instead of
        // placing the window itself.
        var main = new MainWindow { Left = -20000, Top = -20000, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual };
        main.Show();
        kit.Window(main, "adminkit-01-kacheln.png", "Admin-Kit, Übersicht", "Kacheln aller Werkzeuge");

        // The counter starts at 1 and is pre-incremented, so the first tool gets 02 after the
        // overview's 01, and the third gets 04. The 00 format pads to two digits.
        var index = 1;
        foreach (var tool in MainWindow.Tools)
        {
            // main.Current is read only after Open and Pump, so Fill receives the view of the tool
            // just opened.
            main.Open(tool.Key);
            ScreenshotKit.Pump(2);
            // The returned description becomes the caption text stored with the image.
            var description = Fill(main.Current, readiness);
            kit.Window(main, $"adminkit-{++index:00}-{tool.Key}.png",
                "Admin-Kit, Werkzeug „" + tool.Title + "“", description);
        }
        // Closing the window does not stop the application because of the explicit shutdown mode
        // set in Run.
        main.Close();
    }

    /// <summary>
    /// Matches the view by its type, writes fixed texts into its controls and returns a one-line
    /// description. An unmatched view is left untouched and described as its initial state.
    /// </summary>
    private static string Fill(UserControl view, Report readiness)
    {
        switch (view)
        {
            case ConnectionView v:
                v.SiteBox.Text = "https://musterfirma.sharepoint.com/sites/Vertrieb";
                v.LocationBox.Text = "Zentrale";
                v.ResultText.Text = "Ergebnis: GRÜN – Word-Datei (5 MB) speichern etwa 3 s, "
                    + "Öffnen einer Datei aus dem Cache sofort, ohne Cache etwa 1 s.";
                v.LogBox.Text = "10:02:11 Anmeldung (Token) in 410 ms\n"
                    + "10:02:12 DNS: musterfirma.sharepoint.com 12 ms (IPv4 2, IPv6 2)\n"
                    + "10:02:12 TLS: Zertifikatskette von Microsoft, keine Inspektion\n"
                    + "10:02:13 Kein Proxy, kein VPN-Adapter\n"
                    + "10:02:20 Graph: 20 Anfragen, Ø 96 ms\n"
                    + "10:03:05 Upload 50 MB: 4,8 MB/s\n"
                    + "10:03:40 Download 50 MB: 9,6 MB/s\n"
                    + "10:05:02 Kleine Dateien: 6,2 Dateien/s, keine Drosselung\n"
                    + "10:05:03 Bericht gespeichert.\n";
                return "Prüfung abgeschlossen: GRÜN";
            case ReadinessView v:
                // Flattens sections into one row per item, repeating the section heading on each
                // row. For example, sections with 3 and 4 items give 7 rows, and a null
                // Recommendation becomes an empty string.
                v.Grid.ItemsSource = readiness.Sections.SelectMany(s => s.Items.Select(i =>
                    new ReadinessView.Row(Report.LightText(i.Light), s.Heading, i.Title, i.Detail,
                        i.Recommendation ?? ""))).ToList();
                v.ResultText.Text = "Ergebnis: " + Report.LightText(readiness.Overall);
                return "Bereitschaftscheck auf einem Terminalserver mit FSLogix: "
                    + Report.LightText(readiness.Overall);
            case StressView v:
                v.DriveBox.Text = "S:";
                v.TargetBox.Text = "https://musterfirma.sharepoint.com/sites/Vertrieb/Stresstest";
                v.ResultText.Text = "Ampel: GRÜN (Exit-Code 0) – Bericht: bericht-20261026-101500-4711.html";
                v.LogBox.Text = "10:15:00 Lauf 20261026-101500-4711, Profil gemischt, 30 min\n"
                    + "10:20:00 Vorgänge/min 412, Fehler/min 0,0, Agent 212 MB, Handles 1 104\n"
                    + "10:30:00 Vorgänge/min 398, Fehler/min 0,0, Agent 219 MB, Handles 1 110\n"
                    + "10:45:00 Last beendet, warte auf Übertragung …\n"
                    + "10:47:12 Gegenprobe: 6 214 gleich, 0 fehlend, 0 abweichend\n"
                    + "10:47:13 Ampel GRÜN\n";
                return "Lauf abgeschlossen: GRÜN";
            case UploadsView v:
                v.SummaryText.Text = "Sitzung 3 (Erika Muster): 2 hängende Uploads, 11,7 MB, "
                    + "ältester seit 25.10.2026 08:15.";
                // Upload times are Now minus 3 and 26 hours, converted to UTC. The summary and
                // preview texts around this grid are literals and are not computed from these
                // rows.
                v.StuckGrid.ItemsSource = new[]
                {
                    new UploadsView.Row(new PreviewItem("1", "S:", "b!1", "(ausgeblendet)", "Neue Version hochladen", 2_400_000,
                        Now.AddHours(-3).ToUniversalTime(), 0, null, StuckReason.OtherHost, "RDS-02", false)),
                    new UploadsView.Row(new PreviewItem("2", "P:", "b!2", "(ausgeblendet)", "Neu hochladen", 9_800_000,
                        Now.AddHours(-26).ToUniversalTime(), 0, null, StuckReason.ContentUnreachable, null, false))
                };
                v.PreviewText.Text = "Vorschau Not-Aus: 2 Einträge (11,7 MB) auf P:, S:; "
                    + "Gründe: Inhalt auf anderem Host 1, Inhalt nicht erreichbar 1.";
                v.LogBox.Text = "10:12:40 Admin-Kanal der Sitzung 3 verbunden.\n"
                    + "10:12:41 2 hängende Uploads gelesen.\n";
                return "Sitzung ausgewählt, Vorschau des Not-Aus (nichts ausgeführt)";
            case DiagnoseView v:
                v.ResultText.Text = "Fertig: C:\\Users\\emuster\\Documents\\LorvaLin.Drive Admin-Kit\\LorvaLin.Drive-Diagnose-RDS-01-20261026-1015.zip. "
                    + "Vor dem Versand bitte INHALT.md ansehen.";
                v.LogBox.Text = "Protokolle der letzten 7 Tage …\nLeistungsindikatoren …\n"
                    + "Ereignisse (Anwendung, LorvaLin.Drive/Betrieb) …\n"
                    + "Richtlinien (Werte anonymisiert) …\nAnmeldespuren (dsregcmd) …\n"
                    + "Journal-Statistik (nur Zahlen) …\nINHALT.md …\n";
                return "Diagnosepaket erstellt (anonymisiert)";
            case LicenseUsageView v:
                v.LicenseBox.Text = "[LorvaLin.Drive – Benutzerlizenz]\n"
                    + "Zustand: Valid – gültig\n"
                    + "Meldung: Die Lizenz ist gültig.\n"
                    + "Prüfschlüssel eingebettet: ja (1)\n"
                    + "Lizenznehmer: Musterfirma GmbH\n"
                    + "Modell: Kauf mit Wartung\n"
                    + "Lizenz-ID: 12345678-1234-1234-1234-123456789abc, Revision 2\n"
                    + "Named User: 45\n"
                    + "Gültig bis: unbegrenzt\n"
                    + "Updates bis: 31.10.2027\n"
                    + "Bindung: Tenant (1 Tenant)\n"
                    + "Zusatzfunktionen: keine\n"
                    + "Quelle: Gruppenrichtlinie";
                // DemoUsage with its defaults of 41 users and 45 seats, which matches the
                // description returned below.
                v.ShowResult(DemoUsage());
                v.LogBox.Text = "10:14:01 Seite 1: 1.000 Anmeldungen gelesen\n"
                    + "10:14:02 Seite 4: 3.912 Anmeldungen gelesen\n";
                return "Gültige Lizenz, mindestens 41 aktive Benutzer in 90 Tagen, 45 lizenziert";
            case TemplatesView v:
                // Only lists the file names in the view; nothing is written to disk.
                v.Written.ItemsSource = new[]
                {
                    @"logman\LorvaLin.Drive-Datensammler.cmd",
                    @"intune\Erkennung-LorvaLinDrive.ps1",
                    @"PolicyDefinitions\LorvaLin.Drive.admx",
                    @"PolicyDefinitions\de-DE\LorvaLin.Drive.adml",
                    @"PolicyDefinitions\en-US\LorvaLin.Drive.adml",
                    @"Musterrichtlinien\Terminalserver.reg",
                    @"Musterrichtlinien\Tenant-Migration.reg"
                };
                return "Vorlagen exportiert";
            case LoginView v:
                v.ResultText.Text = "Angemeldet als erika.muster@musterfirma.de (Tenant Musterfirma GmbH).";
                return "Angemeldet";
            default:
                return "Ausgangszustand";
        }
    }

    /// <summary>
    /// Builds the connection report from fixed metrics and network findings for the same site URL
    /// that Fill puts into ConnectionView.
    /// </summary>
    private static Report ConnectionReport()
    {
        var metrics = new ConnectionMetrics
        {
            GraphLatencyMs = 96,
            SharePointLatencyMs = 118,
            LoginLatencyMs = 410,
            UploadMBps = 4.8,
            DownloadMBps = 9.6,
            SmallFilesPerSecond = 6.2,
            Throttled = 0,
            DurationMinutes = 3,
            FrontDoor = "FRA"
        };
        // The DNS tuples cover the site host plus the Graph and login hosts. The TLS root is a
        // fixed subject string.
        var network = new NetworkFindings
        {
            Dns = new[]
            {
                ("musterfirma.sharepoint.com", 12.0, 2, 2),
                ("graph.microsoft.com", 9.0, 4, 4),
                ("login.microsoftonline.com", 11.0, 4, 4)
            },
            TlsRoot = "CN=DigiCert Global Root G2, OU=www.digicert.com, O=DigiCert Inc, C=US"
        };
        return ConnectionVerdict.Build("https://musterfirma.sharepoint.com/sites/Vertrieb",
            metrics, network, null, null);
    }

    private static Report UsageReport()
    {
        // A valid license with 45 seats, paired with DemoUsage's default 41 users.
        var license = new LicenseState(LicenseStatus.Valid, null, Array.Empty<FeatureFlag>(),
            new DateTimeOffset(2027, 9, 30, 22, 0, 0, TimeSpan.Zero), "Die Lizenz ist gültig.")
        {
            Seats = 45, Customer = "Musterfirma GmbH"
        };
        return LicenseUsageReport.Build(DemoUsage(), license);
    }

    /// <summary>
    /// FromUtc and the coverage start lie 90 days before Now, matching Days = 90. The coverage has
    /// no covered intervals. RecordsRead scales with users, so 41 users give 3,895 records.
    /// </summary>
    private static LicenseUsageResult DemoUsage(int users = 41, int? seats = 45) => new()
    {
        MinimumUsers = users,
        Days = 90,
        FromUtc = new DateTimeOffset(Now).AddDays(-90),
        QueriedAtUtc = new DateTimeOffset(Now),
        TenantId = Tenant,
        Seats = seats,
        Source = "Microsoft Graph, Anmeldeprotokolle (beta/auditLogs/signIns, interaktiv und nicht interaktiv)",
        Mode = "interaktiv (delegiert)",
        Coverage = new CoverageInfo(new DateTimeOffset(Now).AddDays(-90), Array.Empty<CoveredInterval>()),
        Account = @"MUSTERFIRMA\emuster",
        RecordsRead = users * 95
    };

    // ---------------------------------------------------------------- Demo

    private sealed class DemoEnvironment : IReadinessEnvironment
    {
        /// <summary>
        /// Fixed identity as a server that is a session host, so the readiness check evaluates it
        /// as a terminal server.
        /// </summary>
        public string MachineName => "RDS-01";
        public bool IsServer => true;
        public bool IsSessionHost => true;

        /// <summary>
        /// Ignores the hive and answers by key and value name. The FSLogix profile settings and the
        /// workplace-join block are set, any name under the Defender exclusion key returns 0, and
        /// everything else returns null.
        /// </summary>
        public object? Value(RegistryHive hive, string key, string name) => key switch
        {
            @"SOFTWARE\FSLogix\Profiles" when name == "Enabled" => 1,
            @"SOFTWARE\FSLogix\Profiles" when name == "VHDLocations" => @"\\fileserver\profile$",
            @"SOFTWARE\Policies\Microsoft\Windows\WorkplaceJoin" when name == "BlockAADWorkplaceJoin" => 1,
            @"SOFTWARE\Microsoft\Windows Defender\Exclusions\Paths" => 0,
            _ => null
        };

        /// <summary>
        /// The first exclusion equals Machine.CacheRoot, so the cache folder appears as excluded.
        /// </summary>
        public IReadOnlyList<string> ValueNames(RegistryHive hive, string key) =>
            key == @"SOFTWARE\Microsoft\Windows Defender\Exclusions\Paths"
                ? ["D:\\LorvaLinCache", "%LOCALAPPDATA%\\LorvaLin.Drive"]
                : Array.Empty<string>();

        public IReadOnlyList<string> SubKeys(RegistryHive hive, string key) => Array.Empty<string>();
        /// <summary>
        /// No file is ever found, and every path reports the same volume: 442,381,631,488 bytes
        /// free of 549,755,813,888, which is 412 of 512 GiB.
        /// </summary>
        public bool FileExists(string path) => false;
        public (long Free, long Total)? Volume(string path) => (442_381_631_488, 549_755_813_888);
        /// <summary>
        /// Only a leading double backslash counts as a network path, compared ordinally, so the UNC
        /// shares in Machine qualify and drive paths do not.
        /// </summary>
        public bool IsNetworkPath(string path) => path.StartsWith(@"\\", StringComparison.Ordinal);

        /// <summary>
        /// Fixed storage answer for the local app-data folder. Its two byte counts are 28 GiB and
        /// 30 GiB.
        /// </summary>
        public StorageReport Storage() => new(@"C:\Users\emuster\AppData\Local", false, true, true,
            30_064_771_072, 32_212_254_720, false, null, ProfileKind.Normal, true);

        public LorvaLin.Drive.Core.Licensing.LicenseState? LicenseOverride { get; init; }

        /// <summary>Ob die Maschinenrichtlinie ein Laufwerk vorgibt.</summary>
        public bool PolicyDrives { get; init; }

        /// <summary>
        /// With PolicyDrives, one mapping for slot 1 on letter S from the policy source; otherwise
        /// no mappings.
        /// </summary>
        public AgentConfiguration Configuration() => new(
            Machine,
            PolicyDrives
                ? new[] { new DriveMapping { Slot = 1, Letter = "S", Url = "https://musterfirma.sharepoint.com/sites/Vertrieb/Freigegebene%20Dokumente", Source = "Richtlinie" } }
                : Array.Empty<DriveMapping>(),
            new TeamsSettings(),
            Array.Empty<string>());

        public int InteractiveSessions => 14;

        public AadJoinState AadJoin() => new(AadJoinType.None, null, true, false);

        /// <summary>
        /// Returns the override when set, as RunExpress does. Otherwise it returns a valid license
        /// with 45 seats, as Run uses.
        /// </summary>
        public LorvaLin.Drive.Core.Licensing.LicenseState License() => LicenseOverride ?? new(
            LorvaLin.Drive.Core.Licensing.LicenseStatus.Valid,
            Subject: null,
            Features: Array.Empty<LorvaLin.Drive.Core.Licensing.FeatureFlag>(),
            ExpiresUtc: new DateTimeOffset(2027, 9, 30, 22, 0, 0, TimeSpan.Zero),
            Message: "Die Lizenz ist gültig.")
        {
            Seats = 45,
            Customer = "Musterfirma GmbH"
        };

        /// <summary>
        /// The usage snapshot spans 30 days with 41 of 45 seats, timestamped at Now in UTC.
        /// </summary>
        public LicenseUsageSnapshot LicenseUsage() => new(
            Now.ToUniversalTime(),
            DistinctUsers: 41,
            Seats: 45,
            Days: 30,
            Source: "Microsoft Graph");

        /// <summary>
        /// Returns the configured path unchanged as both paths and reports no problem, so the
        /// cache-root check passes for any input.
        /// </summary>
        public CacheRootResult CacheRoot(string configured) => new(configured, configured,
            CacheRootProblem.None, null);
    }
}
