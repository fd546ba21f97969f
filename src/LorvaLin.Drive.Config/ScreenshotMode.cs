/*
 * Produces the configuration app's screenshots from fixed demo data: its pages, the license
 * states, policy-locked views and the first-run wizard. Run and RunExpress first set static flags
 * on AgentClient and MainViewModel. They then write demo JSON into a fresh temporary folder and
 * walk a MainViewModel through its pages, while a ScreenshotKit captures an off-screen window for
 * each state. Run calls Pages, Policies, Wizard and WizardStandardUser in that order, and all four
 * share one kit and one work folder. Any exception ends the run with exit code 1 and writes the
 * exception text to a file in the output folder.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using LorvaLin.Drive.Config.Services;
using LorvaLin.Drive.Config.ViewModels;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.Screenshots;

namespace LorvaLin.Drive.Config;

/// <summary>
/// Bildschirmfoto-Modus der Konfigurations-App: legt alle Oberflächen
/// der Einstellungen mit Demo-Daten ab.
/// </summary>
internal static class ScreenshotMode
{
    // Demo-Daten einer fiktiven Musterfirma.
    private const string MachineJson = """
{
  "ClientId": "11111111-2222-3333-4444-555555555555",
  "TenantId": "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee",
  "CacheRoot": "D:\\LorvaLinCache",
  "CacheQuotaMB": 4096,
  "PendingNotifyMinutes": 15
}
""";

    /// <summary>
    /// User configuration for Run: two fixed drives, Teams automation, site search, one SharePoint
    /// list drive and OneDrive, so every page has something to show.
    /// </summary>
    private const string UserJson = """
{
  "Drives": [
    { "Letter": "S", "Url": "https://musterfirma.sharepoint.com/sites/Vertrieb/Freigegebene%20Dokumente", "DisplayName": "Vertrieb", "AccessMode": "LesenSchreiben" },
    { "Letter": "P", "Url": "https://musterfirma.sharepoint.com/sites/Projekte/Projektablage", "DisplayName": "Projekte", "AccessMode": "LesenSchreiben" }
  ],
  "TeamsAutomatik": { "Enabled": true, "Letter": "T", "DisplayName": "Meine Teams", "RefreshMinutes": 15, "AccessMode": "LesenSchreiben", "ShowArchived": true, "IncludeChannels": true },
  "WebsiteSuche": { "Enabled": true, "Letter": "W", "DisplayName": "Websites", "AccessMode": "NurLesen" },
  "SharePointListen": [
    { "Letter": "L", "SiteUrl": "https://musterfirma.sharepoint.com/sites/Kundenservice", "List": "Kundenakten", "PersonField": "Betreuer", "UrlField": "Akte", "DisplayName": "Kundenakten" }
  ],
  "OneDrive": { "Enabled": true, "Letter": "O", "AccessMode": "LesenSchreiben" }
}
""";

    /// <summary>
    /// User configuration for RunExpress: four fixed drives plus Teams automation, which the
    /// Express pages then present partly as read-only legacy entries.
    /// </summary>
    private const string ExpressUserJson = """
{
  "Drives": [
    { "Letter": "S", "Url": "https://musterfirma.sharepoint.com/sites/Vertrieb/Freigegebene%20Dokumente", "DisplayName": "Vertrieb", "AccessMode": "LesenSchreiben" },
    { "Letter": "P", "Url": "https://musterfirma.sharepoint.com/sites/Projekte/Projektablage", "DisplayName": "Projekte", "AccessMode": "LesenSchreiben" },
    { "Letter": "O", "Url": "https://musterfirma-my.sharepoint.com/personal/erika_muster_musterfirma_de/Documents", "DisplayName": "OneDrive – Erika Muster", "AccessMode": "LesenSchreiben" },
    { "Letter": "Q", "Url": "https://musterfirma.sharepoint.com/sites/Qualitaet/Dokumente", "DisplayName": "Qualität", "AccessMode": "LesenSchreiben" }
  ],
  "TeamsAutomatik": { "Enabled": true, "Letter": "T", "DisplayName": "Meine Teams", "AccessMode": "LesenSchreiben" }
}
""";

    /// <summary>
    /// Returns 0 once every section has been captured, or 1 after any exception; the output folder
    /// must already exist, because both the kit and the error file write into it.
    /// </summary>
    public static int Run(string folder)
    {
        // Each section opens and closes its own window, so the application must not shut down when
        // a window closes; shutdown has to be explicit.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The "N" GUID format gives 32 hex digits without hyphens, so every run gets its own work
        // folder and never reads files left by another run.
        string work = Path.Combine(Path.GetTempPath(), "lorvalin-bildschirmfotos-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // These static flags are set before any view model is built, and Run never resets them;
        // only WizardStandardUser changes them, and it restores these values.
        AgentClient.ElevatedOverride = true;
        AgentClient.Offline = true;
        MainViewModel.SharedHostCheck = () => false;
        try
        {
            // Both Run and RunExpress pass the same index file name to the kit.
            ScreenshotKit kit = new(folder, "index-konfiguration.tsv");
            string machinePath = Path.Combine(work, "machine.json");
            string userPath = Path.Combine(work, "user.json");
            File.WriteAllText(machinePath, MachineJson);
            File.WriteAllText(userPath, UserJson);
            // Pages and Policies share this store, which reads the two files written just above;
            // the wizard sections use their own empty paths instead.
            LocalConfigStore store = new(machinePath, userPath);
            Pages(kit, store);
            Policies(kit, store);
            Wizard(kit, work);
            WizardStandardUser(kit, work);
            return 0;
        }
        catch (Exception error)
        {
            // The full exception text, stack trace included, replaces any earlier error file with
            // the same name.
            File.WriteAllText(Path.Combine(folder, "fehler-konfiguration.txt"), error.ToString());
            return 1;
        }
        finally
        {
            // Only an IOException from the cleanup is ignored, so a locked temp file does not
            // replace the result of the screenshot run.
            try { Directory.Delete(work, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Fotografiert die Express-Edition: Die Lizenzseite mit drei Laufwerken
    /// und Standardantrag, die Laufwerke als nur-lesende Altlasten und die
    /// Übersicht dazu sowie das Testende mit Express-Angebot.
    /// </summary>
    public static int RunExpress(string folder)
    {
        // Same setup as Run, but with the Express user configuration, and all shots come from one
        // window.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        string work = Path.Combine(Path.GetTempPath(), "lorvalin-bildschirmfotos-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        AgentClient.ElevatedOverride = true;
        AgentClient.Offline = true;
        MainViewModel.SharedHostCheck = () => false;
        try
        {
            ScreenshotKit kit = new(folder, "index-konfiguration.tsv");
            string machinePath = Path.Combine(work, "machine.json");
            string userPath = Path.Combine(work, "user.json");
            File.WriteAllText(machinePath, MachineJson);
            File.WriteAllText(userPath, ExpressUserJson);
            MainViewModel model = new(new LocalConfigStore(machinePath, userPath),
                new DemoRegistry());
            // The Express status is loaded before the window opens, so the first capture already
            // shows the Express license.
            model.UseDemo(DemoData.ExpressStatus(), Demo);
            MainWindow window = Open(model);
            // Selects the page before capturing. Unlike Pages, these file names are fixed and not
            // numbered.
            void Page(PageViewModel page, string file, string state)
            {
                model.SelectedPage = page;
                kit.Window(window, file, "Konfigurations-App, Seite „" + page.Title + "“", state);
            }
            Page(model.License, "express-01-lizenz.png",
                "Express-Lizenz: Grenzen, Auswahl der drei Laufwerke, Standard anfragen");
            Page(model.DrivesPage, "express-02-laufwerke.png", "Express: Q: (viertes Laufwerk, Altbestand) und T: (Teams-Automatik, Altbestand) nur lesend, W: (Website-Suche) nicht eingebunden");
            Page(model.Overview, "express-03-uebersicht.png", "Express: Übersicht mit nur lesenden Laufwerken");
            // Swapping the status on the open model changes the License page without reopening the
            // window.
            model.UseDemo(DemoData.Status(DemoData.TrialExpiredWithOffer), Demo);
            Page(model.License, "express-04-lizenz-testende-angebot.png", "Testzeitraum beendet, Express-Angebot (nur mit ExpressOfferEnabled)");
            window.Close();
            return 0;
        }
        catch (Exception error)
        {
            File.WriteAllText(Path.Combine(folder, "fehler-konfiguration.txt"), error.ToString());
            return 1;
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// WindowStartupLocation.Manual is needed for Left and Top to take effect; the window is shown
    /// here, and the caller must close it.
    /// </summary>
    private static MainWindow Open(MainViewModel model)
    {
        MainWindow window = new(model)
        {
            // Außerhalb des sichtbaren Bereichs aller Bildschirme und ohne Fokus.
            Left = -20000,
            Top = -20000,
            ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        window.Show();
        return window;
    }

    /// <summary>
    /// Walks one window through every page in a fixed order and switches the demo status or preview
    /// data in between. Each Page call takes the next file number.
    /// </summary>
    private static void Pages(ScreenshotKit kit, LocalConfigStore store)
    {
        MainViewModel model = new(store, new DemoRegistry());
        model.UseDemo(DemoData.Status(DemoData.Trial), Demo);
        MainWindow window = Open(model);
        int number = 0;
        // The counter is incremented before formatting with two digits, so the first file is
        // "konfiguration-01-uebersicht.png". This section produces numbers 01 to 20, and
        // reordering the Page calls renumbers every later file.
        string Name(string file) => $"konfiguration-{++number:00}-{file}";

        void Page(PageViewModel page, string slug, string state)
        {
            model.SelectedPage = page;
            kit.Window(window, Name(slug), "Konfigurations-App, Seite „" + page.Title + "“", state);
        }

        Page(model.Overview, "uebersicht.png", "Agent läuft, 3 Änderungen werden hochgeladen, Testzeitraum");

        // Verbindung: voll eingerichtet, alle Berechtigungen erteilt.
        model.Connection.Message = "Alle benötigten Berechtigungen sind erteilt.";
        // The list is cleared first, so only these four checks appear, all marked as granted.
        model.Connection.Scopes.Clear();
        foreach (ScopeCheck check in new[]
        {
            new ScopeCheck("Microsoft Graph", "Files.ReadWrite.All",
                "Dateien in SharePoint und OneDrive lesen und schreiben", true),
            new ScopeCheck("Microsoft Graph", "Sites.ReadWrite.All",
                "Websites und Bibliotheken auflisten", true),
            new ScopeCheck("Microsoft Graph", "Team.ReadBasic.All",
                "Teams des Benutzers ermitteln (Teams-Automatik)", true),
            new ScopeCheck("SharePoint", "AllSites.Write",
                "Versionierung der Bibliotheken lesen", true),
        })
            model.Connection.Scopes.Add(check);
        Page(model.Connection, "verbindung.png", "App-Registrierung geprüft");

        // Each tuple replaces the status before the License page is captured, giving four shots in
        // order: trial, valid, grace and expired.
        foreach ((LicenseDto license, string file, string state) in new[]
        {
            (DemoData.Trial, "lizenz-testzeitraum.png", "Testzeitraum, noch 23 Tage"),
            (DemoData.Valid, "lizenz-gueltig.png", "Gültige Lizenz der Musterfirma GmbH"),
            (DemoData.Grace, "lizenz-schonfrist.png", "Testzeitraum abgelaufen, Schonfrist"),
            (DemoData.TrialExpired, "lizenz-abgelaufen.png", "Testzeitraum und Schonfrist abgelaufen, nur lesen"),
        })
        {
            model.UseDemo(DemoData.Status(license), Demo);
            Page(model.License, file, state);
        }
        // Trial is restored so that the remaining pages are not captured in the expired read-only
        // state left by the loop.
        model.UseDemo(DemoData.Status(DemoData.Trial), Demo);
        Page(model.DrivesPage, "laufwerke.png", "Zwei feste Zuordnungen");

        // Teams-Vorschau: je Team die Zuordnung und der Grund jeder Auslassung.
        model.Teams.Preview.Clear();
        // Single throws unless DemoData.Drives(2) holds exactly one entry of kind
        // "Teams-Automatik"; a null Folder becomes an empty string.
        foreach (TeamEntryDto entry in DemoData.Drives(2).Single(d => d.Kind == "Teams-Automatik").Teams!)
            model.Teams.Preview.Add(new TeamPreviewRow(entry.Name, entry.State, entry.Folder ?? "", entry.Reason, entry.IsChannel));
        // The message is fixed text and is not derived from the rows just added.
        model.Teams.Message = "Vorschau: 4 Teams, 2 Kanäle angezeigt, 1 Team gefiltert.";
        Page(model.Teams, "teams.png", "Teams-Automatik mit Vorschau");

        // Derselbe Grad an Erklärung für die Websuche und die Listen.
        model.SiteSearch.Preview.Clear();
        foreach ((string name, string kind, string folder) in new[]
        {
            ("Intranet", "Kommunikationswebsite", "Intranet"),
            ("Qualitätsmanagement", "Teamwebsite", "Qualitätsmanagement"),
            ("Personal", "Teamwebsite", "Personal"),
            ("Vertrieb", "Teamwebsite", "Vertrieb"),
        })
            model.SiteSearch.Preview.Add(new CollectionPreviewRow(name, kind, "Angezeigt", folder, "", false, Brushes.ForestGreen));
        // Shown rows use a green brush and no reason; this filtered row has no folder, a gray
        // brush and the exclusion reason instead.
        model.SiteSearch.Preview.Add(new CollectionPreviewRow("Archiv 2019", "Teamwebsite", "Gefiltert", "", "Ausschlussmuster „Archiv*“", false, Brushes.Gray));
        model.SiteSearch.Message = "Vorschau: 4 Websites angezeigt, 1 gefiltert.";
        Page(model.SiteSearch, "website-suche.png", "Website-Suche mit Vorschau");

        model.Lists.Preview.Clear();
        foreach ((string s, string id) in new[] { ("Beispielbau AG", "10023 Beispielbau AG"), ("Muster Logistik KG", "10024 Muster Logistik KG"), ("Muster Handwerk e. K.", "10031 Muster Handwerk e. K.") })
            model.Lists.Preview.Add(new CollectionPreviewRow(s, "Listeneintrag", "Angezeigt", id, "", false, Brushes.ForestGreen));
        model.Lists.Message = "Vorschau: 3 Einträge für Erika Muster.";
        Page(model.Lists, "sharepoint-liste.png", "Liste „Kundenakten“ mit Vorschau");
        Page(model.OneDrive, "onedrive.png", "OneDrive-Laufwerk O:");

        // Die Einstellungsseiten mit Standardwerten bzw. lokaler Konfiguration.
        foreach ((CatalogPage page, string file) in new[]
        {
            (model.Refresh, "aktualisierung.png"),
            (model.Write, "schreiben.png"),
            (model.Transfer, "uebertragung.png"),
            (model.Storage, "speicher.png"),
            (model.TerminalServer, "terminalserver.png"),
        })
            Page(page, file, "Einstellungen mit Standardwerten bzw. lokaler Konfiguration");

        // Abweisung eines Cache-Stammverzeichnisses auf einer Netzfreigabe.
        CatalogField cachePath = model.Storage.Fields.Single(f => f.Def.Key == "CacheRoot");
        // A UNC share path is entered so that the capture shows the field rejecting it.
        cachePath.Text.Value = @"\\fileserver\lorvalin-cache";
        Page(model.Storage, "speicher-cache-netzwerk.png", "Cache-Stammverzeichnis auf einer Freigabe: abgelehnt");
        // The valid local path is restored so the field does not keep the rejected value.
        cachePath.Text.Value = @"D:\LorvaLinCache";

        // Hängende Uploads mit Gruppenübersicht „Grund: Anzahl“.
        model.Stuck.Rows.Clear();
        model.Stuck.ReasonGroups.Clear();
        StuckRow[] stuckRows =
        {
            new("1", "S:", @"S:\Angebote\Angebot_2026-117.docx", "Neue Version hochladen", 2_400_000, DemoData.Ago(180), 0, null, "Inhalt auf anderem Host", "RDS-02", false),
            new("2", "P:", @"P:\Halle 3\Fotos\Baustelle_0399.jpg", "Neu hochladen", 9_800_000, DemoData.Ago(1560), 0, null, "Inhalt nicht erreichbar", null, false),
            new("3", "S:", @"S:\Preise\Preisliste 2027 final?.xlsx", "Neu hochladen", 310_000, DemoData.Ago(180), 4, "Name nicht zulässig", "Ungültiger Name", null, true),
            new("4", "P:", @"P:\Halle 3\Pläne\Gesamtplan.dwg", "Neue Version hochladen", 48_000_000, DemoData.Ago(45), 3, "423 Locked: Die Datei ist in SharePoint ausgecheckt.", "Datei in SharePoint gesperrt bzw. ausgecheckt", null, true),
        };
        foreach (StuckRow row in stuckRows)
            model.Stuck.Rows.Add(row);
        // The groups are built from the same array as the rows, so each "reason: count" line
        // matches the list; four distinct reasons each give a count of 1.
        foreach (var group in stuckRows.GroupBy(row => row.Reason))
            model.Stuck.ReasonGroups.Add($"{group.Key}: {group.Count()}");
        // The count comes from the array length, so four rows give "4 Einträge …".
        model.Stuck.Message = $"{stuckRows.Length} Einträge können derzeit nicht hochgeladen werden.";
        // Index 2 selects the third row, so its details appear in the capture.
        model.Stuck.Selected = stuckRows[2];
        Page(model.Stuck, "haengende-uploads.png", "Vier hängende Uploads, Gründe gruppiert");

        Page(model.Log, "protokoll.png", "Protokoll und Leistungsmessung");

        // A null status puts the overview into the agent-not-running state for the last shot.
        model.UseDemo(null, Demo);
        Page(model.Overview, "uebersicht-agent-aus.png", "Agent läuft nicht");
        window.Close();
    }

    /// <summary>
    /// Shows pages whose values come from machine policy, using a registry double preloaded with
    /// six policy values.
    /// </summary>
    private static void Policies(ScreenshotKit kit, LocalConfigStore store)
    {
        const string key = @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive";
        DemoRegistry registry = new(new Dictionary<(SettingsHive, string, string), object?>
        {
            // The keys are upper-cased here because DemoRegistry upper-cases the path on lookup; a
            // mixed-case path in the dictionary would never be found.
            [(SettingsHive.LocalMachine, key.ToUpperInvariant(), "ClientId")] = "11111111-2222-3333-4444-555555555555",
            [(SettingsHive.LocalMachine, key.ToUpperInvariant(), "TenantId")] = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee",
            [(SettingsHive.LocalMachine, key.ToUpperInvariant(), "CacheRoot")] = @"D:\LorvaLinCache",
            [(SettingsHive.LocalMachine, key.ToUpperInvariant(), "CacheQuotaMB")] = 8192,
            [(SettingsHive.LocalMachine, key.ToUpperInvariant(), "UploadParallelPerSession")] = 4,
            [(SettingsHive.LocalMachine, key.ToUpperInvariant(), "LogoffUploadSeconds")] = 10,
        });
        MainViewModel model = new(store, registry);
        // The status is a valid license with overall state Synchronized, which matches the state
        // text of the overview shot.
        model.UseDemo(DemoData.Status(DemoData.Valid, overall: OverallState.Synchronized, message: "Synchron"), Demo);
        MainWindow window = Open(model);

        // These file names are fixed at 30 and 31, after the numbers that Pages produces.
        model.SelectedPage = model.Storage;
        kit.Window(window, "konfiguration-30-richtlinie-gesperrt.png", "Konfigurations-App, Seite „Speicher und Cache“", "Werte per Gruppenrichtlinie festgelegt (gesperrt)");
        model.SelectedPage = model.Overview;
        kit.Window(window, "konfiguration-31-richtlinie-uebersicht.png", "Konfigurations-App, Seite „Übersicht“", "Verwaltung per Gruppenrichtlinie, gültige Lizenz, synchron");
        window.Close();
    }

    /// <summary>
    /// Captures three wizard steps from a model whose config paths point to files that nothing has
    /// written.
    /// </summary>
    private static void Wizard(ScreenshotKit kit, string work)
    {
        // Leere Konfiguration für den Ersteinrichtungs-Assistenten.
        MainViewModel model = new(new LocalConfigStore(Path.Combine(work, "leer-machine.json"), Path.Combine(work, "leer-user.json")), new DemoRegistry());
        model.UseDemo(null, Demo);
        WizardViewModel wizard = new(model);
        // A static local factory with the same off-screen placement as Open, but for the wizard
        // window.
        static WizardWindow Window(WizardViewModel wizard) => new(wizard)
        {
            Left = -20000,
            Top = -20000,
            ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual
        };

        // Jeder Schritt wird in einem neuen Fenster aufgenommen.
        void Shot(string file, string state)
        {
            // Every shot builds and shows a new window over the same wizard view model, so it
            // shows the current step.
            WizardWindow window = Window(wizard);
            window.Show();
            kit.DialogOnDesktop(window, file, "Konfigurations-App, Ersteinrichtungs-Assistent", state, widthOnScreen: 760, heightOnScreen: 640);
        }

        Shot("konfiguration-40-assistent-verbindung.png", "Schritt 1: Verbindung (leer)");

        // Both IDs are filled in before Next runs, because the first step asks for the connection.
        model.Connection.ClientId.Value = "11111111-2222-3333-4444-555555555555";
        model.Connection.TenantId.Value = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee";
        wizard.NextCommand.Execute(null);
        // The kit's message pump runs after each Next, before any further values are set or a new
        // window is shot.
        ScreenshotKit.Pump(2);
        wizard.Drive.Url = "https://musterfirma.sharepoint.com/sites/Vertrieb/Freigegebene%20Dokumente";
        wizard.Drive.DisplayName = "Vertrieb";
        // The status message is set directly, so the drive step shows a library found without any
        // lookup taking place.
        wizard.Message = "Bibliothek gefunden: „Freigegebene Dokumente“ der Website „Vertrieb“ (Versionierung eingeschaltet).";
        Shot("konfiguration-41-assistent-laufwerk.png", "Schritt 2: erstes Laufwerk");

        // A second Next moves the wizard on to the summary step.
        wizard.NextCommand.Execute(null);
        ScreenshotKit.Pump(2);
        Shot("konfiguration-42-assistent-fertig.png", "Schritt 3: Zusammenfassung");
    }

    /// <summary>
    /// Captures the wizard as a standard user on a shared host, with the static flags switched only
    /// for this one shot.
    /// </summary>
    private static void WizardStandardUser(ScreenshotKit kit, string work)
    {
        // Standardbenutzer auf einem Terminalserver ohne eingerichtete Verbindung.
        AgentClient.ElevatedOverride = false;
        // MainViewModel reads this hook to decide whether it runs on a shared host; returning true
        // gives the terminal-server case.
        MainViewModel.SharedHostCheck = () => true;
        try
        {
            MainViewModel model = new(new LocalConfigStore(
                Path.Combine(work, "rds-machine.json"), Path.Combine(work, "rds-user.json")), new DemoRegistry());
            model.UseDemo(null, Demo);
            // The window is built directly, with the same off-screen settings as the other wizard
            // shots.
            WizardWindow window = new(new WizardViewModel(model))
            {
                Left = -20000,
                Top = -20000,
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            window.Show();
            kit.DialogOnDesktop(window, "konfiguration-43-assistent-verbindung-fehlt.png", "Konfigurations-App, Ersteinrichtungs-Assistent als Standardbenutzer", "Terminalserver, Verbindung noch nicht eingerichtet", widthOnScreen: 760, heightOnScreen: 640);
        }
        finally
        {
            // The finally block restores the values Run set, even if the capture throws.
            AgentClient.ElevatedOverride = true;
            MainViewModel.SharedHostCheck = () => false;
        }
    }

    /// <summary>Feste Darstellung des Umgebungsblocks; die Fotoumgebung ist nicht fest vorgegeben.</summary>
    private static readonly MainViewModel.DemoEnvironment Demo = new(
        @"MUSTERFIRMA\emuster",
        new Dictionary<string, string> { ["C"] = "lokales Laufwerk", ["D"] = "lokales Laufwerk", ["H"] = "Netzlaufwerk" });

    /// <summary>Registrierungs-Testdoppel für die Richtlinienseiten.</summary>
    private sealed class DemoRegistry(Dictionary<(SettingsHive, string, string), object?>? policies = null) : IRegistryReader
    {
        /// <summary>
        /// Only the path is upper-cased for the lookup, so the hive and the value name must match
        /// the stored key exactly. It returns null when no dictionary was passed or the entry is
        /// missing.
        /// </summary>
        public object? GetValue(SettingsHive hive, string keyPath, string name)
            => policies is not null && policies.TryGetValue((hive, keyPath.ToUpperInvariant(), name), out object? value) ? value : null;

        /// <summary>
        /// Always returns an empty list, so this double never reports any subkeys.
        /// </summary>
        public IReadOnlyList<string> GetSubKeyNames(SettingsHive hive, string keyPath) => [];
    }
}
