/*
 * Drives the configuration app's real WPF windows headlessly, off-screen, and records the outcome
 * as PNG screenshots and a text log in the given folder. Each entry point follows the same path:
 * build a view model over a config store, show a window, change view-model properties or run
 * commands, pump the dispatcher until the UI has settled, then snapshot. Run walks every page,
 * RunScenario plays one named scenario with optional registry overlays, and RunWizard steps
 * through the first-run wizard. The process exit code comes from the returned value. 0 means
 * success, 1 an exception, 2 binding or catalog errors, and 3 an unknown scenario.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorvaLin.Drive.Config.Services;
using LorvaLin.Drive.Config.ViewModels;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Config;

/// <summary>Öffnet jede Seite im echten Fenster und legt einen Screenshot ab.</summary>
internal static class SelfTest
{
    /// <summary>
    /// Shows every page in turn and checks that each catalog setting has a place in the UI. The
    /// exit code is 2 when WPF reported a binding error or a catalog key has no field.
    /// </summary>
    public static int Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var log = new List<string>();
        // Jede Bindungsstörung nennt das Ziel – sonst bleibt nur „weiß“ auf dem Screenshot.
        var bindingErrors = new BindingErrors();
        // Refresh reloads the trace configuration before the listener is attached. Level Error
        // keeps warnings and informational binding traces out of the error list.
        PresentationTraceSources.Refresh();
        PresentationTraceSources.DataBindingSource.Listeners.Add(bindingErrors);
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
        try
        {
            // Uses the real default store, so the pages show the machine's actual configuration.
            var model = new MainViewModel(LocalConfigStore.Default);
            // The window sits far off-screen and is not activated, so it takes no focus. The fixed
            // 1280×820 size gives the screenshots the same dimensions on every run.
            var window = new MainWindow(model) { Left = -10000, Top = -10000, ShowActivated = false, Width = 1280, Height = 820 };
            window.Show();

            var n = 0;
            // Changing SelectedPage is the only navigation. ToList copies the page list first, so
            // the loop does not depend on the collection while pages are being switched.
            foreach (var page in model.Pages.ToList())
            {
                model.SelectedPage = page;
                // The first pump lets the bindings of the new page run, UpdateLayout forces
                // measure and arrange, and the second pump drains work that layout queued.
                // Snapshotting earlier could capture the previous page or an empty one.
                Pump();
                window.UpdateLayout();
                Pump();
                // The counter is pre-incremented and zero-padded, and spaces in the title become
                // hyphens. The second page, titled "A B", becomes "02-A-B.png".
                var file = Path.Combine(folder, $"{++n:00}-{page.Title.Replace(' ', '-')}.png");
                Snapshot(window, file);
                log.Add($"Seite „{page.Title}“: aufgebaut, {file}");
            }

            // Jede Einstellung im Katalog braucht einen Weg, sie anzuzeigen – andernfalls
            // kann der Administrator sie nur in der JSON-Datei ändern.
            var shown = model.CatalogFields.Select(f => f.Def.Key).Concat(model.Connection.Settings.Select(input => input.Key));
            // A catalog key counts as shown when a catalog field or a connection setting carries
            // it, compared case-insensitively. A key with neither ends up in the list of missing
            // keys.
            var missing = SettingCatalog.All.Where(d => !shown.Contains(d.Key, StringComparer.OrdinalIgnoreCase)).Select(d => d.Key).ToList();
            log.Add(missing.Count == 0
                ? $"Katalog: alle {SettingCatalog.All.Count} computerbezogenen Einstellungen in der App"
                : "FEHLER Katalog, fehlt in der App: " + string.Join(", ", missing));
            // A gap in the catalog is added to the binding error list, so it alone makes the exit
            // code 2 and is logged with the binding-error prefix.
            if (missing.Count > 0) bindingErrors.Errors.Add("Katalog unvollständig");
            log.Add("Banner: " + (model.HasBanner ? model.Banner : "(keins)"));
            log.Add("Validierung: " + string.Join(" | ", model.Validate()));
            window.Close();
        }
        catch (Exception ex)
        {
            // The failure path writes the log and the raw binding messages without a prefix, then
            // returns 1 no matter how many binding errors there were.
            log.Add("FEHLER: " + ex);
            File.WriteAllLines(Path.Combine(folder, "selbsttest.txt"), log.Concat(bindingErrors.Errors));
            return 1;
        }
        // Binding errors are collected until this point, so errors raised by the final Close also
        // appear in the log.
        log.AddRange(bindingErrors.Errors.Select(e => "Bindungsfehler: " + e));
        File.WriteAllLines(Path.Combine(folder, "selbsttest.txt"), log);
        return bindingErrors.Errors.Count == 0 ? 0 : 2;
    }

    /// <summary>Spielt ein einzelnes Szenario im echten Fenster durch; jeder Befehl wird bis zum Abschluss abgewartet.</summary>
    public static int RunScenario(string folder, string[] args)
    {
        // Runs a command with a null parameter and keeps pumping the dispatcher every 100 ms until
        // done reports true or the timeout passes. A timeout is not reported here; the outcome
        // shows only in the status text logged afterwards.
        void Run(System.Windows.Input.ICommand cmd, Func<bool> done, int seconds)
        {
            cmd.Execute(null);
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < deadline) { Pump(); System.Threading.Thread.Sleep(100); }
        }

        // „richtlinie“: ein Registry-Überbau – fest geschriebene Werte, kein Live-Abgleich.
        Directory.CreateDirectory(folder);
        var log = new List<string>();
        IRegistryReader? reader = null;
        // With no overlay scenario, reader stays null and is passed to the view model unchanged.
        if (args[0] == "richtlinie")
        {
            // Overlay keys are stored upper-cased because OverlayRegistry upper-cases the
            // requested path before the lookup. Without that, a path in any other casing would not
            // match.
            var key = $@"SOFTWARE\Policies\dorsaria\LorvaLin.Drive\Teams".ToUpperInvariant();
            var overlay = new Dictionary<(SettingsHive, string, string), object>
            {
                [(SettingsHive.CurrentUser, key, "DisplayName")] = "Teams (per GPO)",
            };
            reader = new OverlayRegistry(new WindowsRegistryReader(), overlay);
        }

        // `richtlinie-computer`: ein Überbau nur für die vier Computer-Einstellungen – damit
        // lassen sich Herkunft und Sperre überprüfen, ohne den HKLM-Baum zu beschreiben.
        if (args[0] == "richtlinie-computer")
        {
            // These four values sit in the machine hive, so the computer settings appear as coming
            // from policy without writing anything to the local-machine registry.
            var machinePolicy = $@"SOFTWARE\Policies\dorsaria\LorvaLin.Drive".ToUpperInvariant();
            reader = new OverlayRegistry(new WindowsRegistryReader(), new Dictionary<(SettingsHive, string, string), object>
            {
                [(SettingsHive.LocalMachine, machinePolicy, "UploadParallelPerSession")] = 4,
                [(SettingsHive.LocalMachine, machinePolicy, "LogoffUploadSeconds")] = 10,
                [(SettingsHive.LocalMachine, machinePolicy, "PerfCountersEnabled")] = 0,
                [(SettingsHive.LocalMachine, machinePolicy, "BandwidthWindows")] = "Mo-Fr 07:00-18:00",
            });
        }

        // `richtlinie-sammel`: ein Überbau für Website-Suche (Buchstabe und Höchstzahl) und
        // für eine SharePoint-Liste per Richtlinie. Die Werte würden jeden Live-Aufruf
        // scheitern lassen – die Vorschau wird also nicht ausgelöst, nur die Verwaltung gezeigt.
        if (args[0] == "richtlinie-sammel")
        {
            // The site-search values go into the machine hive and the numbered list entry into the
            // user hive, so both hives are exercised in one run.
            var siteKey = $@"SOFTWARE\Policies\dorsaria\LorvaLin.Drive\SiteSearch".ToUpperInvariant();
            var listKey = $@"SOFTWARE\Policies\dorsaria\LorvaLin.Drive\Lists\1".ToUpperInvariant();
            reader = new OverlayRegistry(new WindowsRegistryReader(), new Dictionary<(SettingsHive, string, string), object>
            {
                [(SettingsHive.LocalMachine, siteKey, "Letter")] = "W",
                [(SettingsHive.LocalMachine, siteKey, "MaxSites")] = 50,
                [(SettingsHive.CurrentUser, listKey, "Enabled")] = 1,
                [(SettingsHive.CurrentUser, listKey, "Letter")] = "R",
                [(SettingsHive.CurrentUser, listKey, "SiteUrl")] = "https://musterfirma.sharepoint.com/sites/Start",
                [(SettingsHive.CurrentUser, listKey, "List")] = "Raumliste",
                [(SettingsHive.CurrentUser, listKey, "PersonField")] = "Teilnehmer",
                [(SettingsHive.CurrentUser, listKey, "UrlField")] = "RaumURL",
            });
        }

        // Every scenario gets a fresh model and window; the overlay, if any, is in place from
        // construction on.
        var model = new MainViewModel(LocalConfigStore.Default, reader);
        var window = new MainWindow(model) { Left = -10000, Top = -10000, ShowActivated = false, Width = 1280, Height = 820 };
        window.Show();

        // Returns the file name it was given, so a call can be used inline. It settles the UI the
        // same way as the page loop in Run.
        string file(string name) { Pump(); window.UpdateLayout(); Pump(); Snapshot(window, Path.Combine(folder, name)); return name; }
        // Rewrites the whole log file on each call, so the file always holds the full log up to
        // the latest save.
        void save() => File.WriteAllLines(Path.Combine(folder, "szenario.txt"), log);

        try
        {
            var scenario = args[0];
            // Ein Fehler im Befehl landet sofort im Protokoll.
            ViewModels.AsyncCommand.ErrorHandler = ex => { log.Add("FEHLER im Befehl: " + ex); save(); };
            switch (scenario)
            {
                case "laufwerk-anlegen":
                    model.SelectedPage = model.DrivesPage;
                    model.DrivesPage.AddCommand.Execute(null);
                    model.DrivesPage.Selected!.Letter = args[1];
                    model.DrivesPage.Selected.Url = args[2];
                    model.DrivesPage.Selected.DisplayName = args[3];
                    file("szenario-laufwerk-vorher.png");
                    // The wait ends as soon as the status contains one of the reload,
                    // agent-not-running or not-saved texts. Contains is case-sensitive, so "NICHT"
                    // matches only the upper-case form.
                    Run(model.SaveCommand, () => model.Status.Contains("Agent hat neu geladen") || model.Status.Contains("Agent läuft nicht") || model.Status.Contains("Nicht gespeichert") || model.Status.Contains("NICHT"), 60);
                    log.Add("Status: " + model.Status);
                    model.SelectedPage = model.Overview;
                    file("szenario-laufwerk-nachher.png");
                    break;

                case "laufwerk-entfernen":
                    model.SelectedPage = model.DrivesPage;
                    // The drive is chosen by an exact, case-sensitive match on args[1]. Without a
                    // match, Selected becomes null before RemoveCommand runs.
                    model.DrivesPage.Selected = model.DrivesPage.Drives.FirstOrDefault(d => d.Letter == args[1]);
                    model.DrivesPage.RemoveCommand.Execute(null);
                    Run(model.SaveCommand, () => model.Status.Contains("Agent hat neu geladen") || model.Status.Contains("Agent läuft nicht") || model.Status.Contains("Nicht gespeichert") || model.Status.Contains("NICHT"), 60);
                    log.Add("Status: " + model.Status);
                    break;

                case "prüfen":
                    model.SelectedPage = model.Connection;
                    // IsSettled treats an empty message as not started and a message ending in "…"
                    // as still running. "x…" keeps the loop waiting, while "x" ends it.
                    Run(model.Connection.TestCommand, () => IsSettled(model.Connection.Message), 120);
                    log.Add("Anmeldung testen: " + model.Connection.Message);
                    foreach (var s in model.Connection.Scopes) log.Add($"  {s.Resource} {s.Scope}: {(s.Granted ? "erteilt" : "FEHLT")}");
                    file("szenario-anmeldung.png");

                    model.SelectedPage = model.DrivesPage;
                    model.DrivesPage.Selected = model.DrivesPage.Drives.FirstOrDefault();
                    // The URL check runs only when at least one drive exists, against the first
                    // drive in the list.
                    if (model.DrivesPage.Selected is not null)
                    {
                        Run(model.DrivesPage.CheckCommand, () => IsSettled(model.DrivesPage.Message), 120);
                        // Newlines become " | " so a multi-line result stays on one log line.
                        log.Add("URL prüfen: " + model.DrivesPage.Message.Replace("\n", " | "));
                        file("szenario-url.png");
                    }

                    model.SelectedPage = model.Teams;
                    // The preview gets 180 seconds. Only the first 15 rows are logged, followed by
                    // the total count.
                    Run(model.Teams.PreviewCommand, () => IsSettled(model.Teams.Message), 180);
                    log.Add("Teams-Vorschau: " + model.Teams.Message);
                    foreach (var row in model.Teams.Preview.Take(15))
                        log.Add($"  {row.Name} – {row.State} – {row.Folder} – {row.Reason}");
                    log.Add($"  … insgesamt {model.Teams.Preview.Count} Zeilen");
                    file("szenario-teams.png");
                    break;

                case "richtlinie":
                    model.SelectedPage = model.Teams;
                    // Logs the value, lock state and source of the policy-backed display name
                    // before anything is edited, as the baseline.
                    log.Add($"Vorher: Anzeigename „{model.Teams.DisplayName.Value}“, gesperrt {model.Teams.DisplayName.IsLocked}, Herkunft „{model.Teams.DisplayName.SourceText}“; Banner: {model.Banner}");
                    file("szenario-richtlinie.png");
                    // Gesperrten und freien Wert ändern, dann speichern und die Benutzerdatei zeigen.
                    model.Teams.DisplayName.Value = "Lokal überschrieben";
                    model.Teams.RefreshMinutes.Value = "20";
                    Run(model.SaveCommand, () => model.Status.Contains("Agent hat neu geladen") || model.Status.Contains("Agent läuft nicht") || model.Status.Contains("Nicht gespeichert") || model.Status.Contains("NICHT"), 60);
                    log.Add("Status: " + model.Status);
                    // Reads the user file back from disk after saving. A missing node logs as
                    // empty through the null-conditional.
                    var user = LocalConfigStore.Read(LocalConfigStore.Default.UserPath);
                    log.Add("Benutzerdatei TeamsAutomatik: " + user["TeamsAutomatik"]?.ToJsonString());
                    log.Add($"Nachher: Anzeigename „{model.Teams.DisplayName.Value}“, gesperrt {model.Teams.DisplayName.IsLocked}; Intervall {model.Teams.RefreshMinutes.Value} ({model.Teams.RefreshMinutes.SourceText})");
                    break;

                case "websuche-vorschau":
                    // „websuche-vorschau <Bits> <Einschluss> <Ausschluss>“ – fehlende Argumente
                    // lassen den jeweiligen Wert unverändert.
                    model.SelectedPage = model.SiteSearch;
                    // The site-type value must be an invariant-culture integer. Any other text
                    // throws, which ends the scenario with code 1.
                    if (args.Length > 1) model.SiteSearch.SiteTypes.Value = int.Parse(args[1], CultureInfo.InvariantCulture);
                    if (args.Length > 2) model.SiteSearch.IncludePatterns.Value = args[2];
                    if (args.Length > 3) model.SiteSearch.ExcludePatterns.Value = args[3];
                    Run(model.SiteSearch.PreviewCommand, () => IsSettled(model.SiteSearch.Message), 240);
                    log.Add("Vorschau: " + model.SiteSearch.Counters + " – " + model.SiteSearch.Message);
                    foreach (var row in model.SiteSearch.Preview.Take(40))
                        log.Add($"  {row.Name} – {row.Kind} – {row.State} – {row.Folder} – {row.Reason}");
                    log.Add($"  … insgesamt {model.SiteSearch.Preview.Count} Zeilen");
                    file("szenario-websuche.png");
                    break;

                case "liste-assistent":
                {
                    // Schrittweise wie der Administrator: Adresse auflösen, Liste und Spalten
                    // wählen, Abfrage prüfen, Vorschau. Jeder Schritt hält seinen Screenshot fest.
                    var lists    = model.Lists;
                    // Positional arguments are required up to args[6]: site URL, list title,
                    // person field, URL field, title field and drive letter. A missing one throws
                    // an index exception.
                    model.SelectedPage = lists;
                    lists.AddCommand.Execute(null);
                    lists.Draft.SiteUrl = args[1];
                    file("szenario-liste-1.png");
                    // The wait requires both the step number and a settled step message. The step
                    // alone could advance before its message is final.
                    Run(lists.NextCommand, () => lists.Step == 2 && IsSettled(lists.StepMessage), 120);
                    log.Add("Schritt 1: " + lists.SiteTitle + " – " + lists.StepMessage);
                    // Saving after every step keeps the log on disk even if a later step hangs or
                    // the process is ended.
                    save();
                    // The list is matched on its exact title; without a match SelectedList is null
                    // and is logged as empty.
                    lists.SelectedList = lists.Lists.FirstOrDefault(l => l.Title == args[2]);
                    log.Add($"Schritt 2: {lists.Lists.Count} Listen, gewählt „{lists.SelectedList?.Title}“");
                    save();
                    file("szenario-liste-2.png");
                    Run(lists.NextCommand, () => lists.Step == 3 && IsSettled(lists.StepMessage), 120);
                    log.Add("Schritt 3: Personenfelder " + string.Join(", ", lists.PersonFields.Select(f => $"{f.Title} ({f.InternalName}, {f.TypeAsString})")) + "; URL-Felder " + string.Join(", ", lists.UrlFields.Select(f => f.InternalName)));
                    lists.Draft.PersonField = args[3];
                    lists.Draft.UrlField = args[4];
                    lists.Draft.TitleField = args[5];
                    file("szenario-liste-3.png");
                    // Zuerst einen absichtlich falschen Abfrageausdruck prüfen, dann einen leeren.
                    Run(lists.NextCommand, () => lists.Step == 4, 10);
                    // A deliberately unclosed filter expression; the CAML message is read right
                    // after Execute.
                    lists.Draft.ExtraCaml = "<Eq><FieldRef Name='Status'/>";
                    lists.CheckCamlCommand.Execute(null);
                    log.Add("Schritt 4 (absichtlich falsch): " + lists.CamlMessage);
                    save();
                    // An empty expression is checked next, giving a second message for the case
                    // with no filter.
                    lists.Draft.ExtraCaml = "";
                    lists.CheckCamlCommand.Execute(null);
                    log.Add("Schritt 4: " + lists.CamlMessage);
                    save();
                    file("szenario-liste-4.png");
                    log.Add("Weiter zu Schritt 5 …");
                    save();
                    Run(lists.NextCommand, () => lists.Step == 5, 10);
                    lists.Draft.Letter = args[6];
                    log.Add($"Schritt {lists.Step}, Buchstabe gesetzt, Vorschau startet …");
                    save();
                    // The preview may query the server, so it gets 240 seconds.
                    Run(lists.PreviewCommand, () => IsSettled(lists.Message), 240);
                    log.Add("Vorschau: " + lists.Message);
                    save();
                    foreach (var row in lists.Preview) log.Add($"  {row.Name} – {row.State} – {row.Folder} – {row.Reason}");
                    save();
                    log.Add("CAML: " + lists.ViewXml);
                    save();
                    file("szenario-liste-5.png");
                    // Apply copies the draft into the model; Validate then reports the state of
                    // the whole configuration.
                    lists.ApplyCommand.Execute(null);
                    log.Add("Übernehmen: " + lists.Message);
                    save();
                    log.Add("Validierung: " + string.Join(" | ", model.Validate()));
                    save();
                    // Saving is optional and happens only when args[7] is exactly "speichern".
                    if (args.Length > 7 && args[7] == "speichern")
                    {
                        Run(model.SaveCommand, () => model.Status.Contains("Agent hat neu geladen") || model.Status.Contains("Agent läuft nicht") || model.Status.Contains("Nicht gespeichert") || model.Status.Contains("NICHT"), 90);
                        log.Add("Status: " + model.Status);
                        save();
                    }
                    file("szenario-liste-6.png");
                    break;
                }

                case "richtlinie-sammel":
                    // Runs without any live preview and only logs the lock state, source,
                    // instances and banner shown for the overlaid values.
                    model.SelectedPage = model.SiteSearch;
                    log.Add($"Website-Suche: Buchstabe {model.SiteSearch.Letter.Value} gesperrt {model.SiteSearch.Letter.IsLocked} ({model.SiteSearch.Letter.SourceText}), Höchstzahl {model.SiteSearch.MaxSites.Value} gesperrt {model.SiteSearch.MaxSites.IsLocked}, Anzeigename gesperrt {model.SiteSearch.DisplayName.IsLocked}");
                    file("szenario-richtlinie-websuche.png");
                    model.SelectedPage = model.Lists;
                    log.Add($"SharePoint-Liste: per Richtlinie {model.Lists.IsPolicyManaged}, bearbeitbar {model.Lists.IsEditable}, Instanzen {model.Lists.Instances.Count}: " + string.Join(", ", model.Lists.Instances.Select(i => i.Letter + ": " + i.Summary)));
                    log.Add("Banner: " + model.Banner);
                    file("szenario-richtlinie-liste.png");
                    // Simulation mit Richtlinie – Herkunft je Liste.
                    var (sim, simErrors) = model.Simulate();
                    // Simulate returns either a configuration or a list of errors. Each simulated
                    // list is logged with its letter and source.
                    log.Add("Simulation: " + (sim is not null
                        ? $"Website-Suche {sim.SiteSearch.Letter}: max {sim.SiteSearch.MaxSites}, Listen {sim.Lists.Count} ({string.Join(", ", sim.Lists.Select(l => l.Letter + ":" + l.Source))})"
                        : string.Join(" ", simErrors)));
                    break;

                case "richtlinie-computer":
                    // Visits three catalog pages and logs only the fields that are locked, each
                    // with the source label from the effective machine configuration.
                    foreach (var page in new CatalogPage[] { model.Transfer, model.TerminalServer, model.Log })
                    {
                        model.SelectedPage = page;
                        // GetValueOrDefault yields the default when a key has no recorded source,
                        // and that default is passed to SourceLabel.
                        foreach (var f in page.Fields.Where(f => f.Setting.IsLocked))
                            log.Add($"{page.Title}: „{f.Def.Label}“ = {f.Value}, gesperrt, „{SettingCatalog.SourceLabel(model.Effective.Machine.Sources.GetValueOrDefault(f.Def.Key))}“");
                        file("szenario-richtlinie-" + page.Title.Replace(' ', '-') + ".png");
                    }

                    // Bearbeiten einer Einstellung, die aus der Richtlinie kommt: der Datei-
                    // entwurf darf sie ändern (die Richtlinie gewinnt im Agenten danach).
                    model.Transfer.Fields.Single(f => f.Def.Key == "UploadParallelPerSession").Text.Value = "16";
                    // Two of the edited keys come from the overlay and one does not, so the draft
                    // mixes locked and free values.
                    model.Transfer.Fields.Single(f => f.Def.Key == "UploadParallelPerServer").Text.Value = "40";
                    model.TerminalServer.Fields.Single(f => f.Def.Key == "LogoffUploadSeconds").Text.Value = "60";
                    // BuildJson only builds the file contents without saving; the machine JSON and
                    // the changed flag are logged, and the other two parts are discarded.
                    var (machineJson, _, changed, _) = model.BuildJson();
                    log.Add($"Datei nach Bearbeitung (nicht gespeichert, geändert {changed}): {machineJson.ToJsonString()}");
                    log.Add("Banner: " + model.Banner);
                    log.Add("Validierung: " + string.Join(" | ", model.Validate()));
                    break;

                case "diagnose":
                {
                    // The loop waits with no time limit; pumping keeps any continuation queued on
                    // the dispatcher running while it waits.
                    var task = model.CreateDiagnosticsToAsync(args[1]);
                    while (!task.IsCompleted) { Pump(); System.Threading.Thread.Sleep(50); }
                    log.Add(model.Log.Message);
                    break;
                }

                case "regexport":
                {
                    // The export needs a simulated configuration; when simulation fails, only its
                    // errors are logged.
                    var (config, regErrors) = model.Simulate();
                    if (config is null) { log.Add("Fehler: " + string.Join(" ", regErrors)); break; }
                    model.ExportRegTo(args[1], config);
                    log.Add(model.Status);
                    break;
                }

                default:
                    log.Add($"Unbekanntes Szenario {scenario}");
                    // The finally block still saves the log and closes the window before code 3 is
                    // returned.
                    return 3;
            }
        }
        catch (Exception ex) { log.Add("FEHLER: " + ex); return 1; }
        finally { save(); window.Close(); }
        // Reached only when the switch completes; errors caught by the command error handler do
        // not change this code.
        return 0;
    }

    /// <summary>Blättert wie der Administrator durch den Assistenten – erst mit leeren Feldern,
    /// dann mit den Werten der echten Konfiguration.</summary>
    public static int RunWizard(string folder)
    {
        // Uses the same binding-error capture as Run, and the exit codes have the same meanings.
        Directory.CreateDirectory(folder);
        var log = new List<string>();
        var bindingErrors = new BindingErrors();
        PresentationTraceSources.Refresh();
        PresentationTraceSources.DataBindingSource.Listeners.Add(bindingErrors);
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
        try
        {
            // The model over the real configuration supplies the connection IDs and the first
            // drive URL. It also provides the IsFirstRun value to compare against.
            var model = new MainViewModel(LocalConfigStore.Default);
            // Erster Start: ein eigener Speicher ohne Dateien im Testordner – die echte
            // Konfiguration bleibt unberührt.
            var machine = new LocalConfigStore(Path.Combine(folder, "machine.json"), Path.Combine(folder, "user.json"));
            // Deleting both files in the test folder forces a first start. File.Delete does not
            // throw when a file is absent, and the folder was created above.
            foreach (var p in new[] { machine.MachinePath, machine.UserPath }) File.Delete(p);
            var fresh = new MainViewModel(machine);
            log.Add($"Erster Start erkannt: {fresh.IsFirstRun}; mit echter Konfiguration: {model.IsFirstRun}");
            var wizard = new WizardViewModel(fresh);
            // Manual startup location makes the off-screen Left and Top take effect; the window
            // keeps its own size.
            var window = new WizardWindow(wizard) { Left = -10000, Top = -10000, ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual };
            window.Show();

            // Same settle-then-snapshot sequence as in Run, applied to the wizard window.
            void shot(string name) { Pump(); window.UpdateLayout(); Pump(); Snapshot(window, Path.Combine(folder, name)); }

            shot("assistent-1-verbindung-leer.png");
            // The wizard is first advanced with an empty connection; Step is zero-based, so the
            // log adds one.
            wizard.NextCommand.Execute(null);
            Pump();
            log.Add($"Weiter ohne Verbindung: Schritt {wizard.Step + 1}, Meldung „{wizard.Message}“");

            // Values are copied only into editable fields, so settings locked by policy keep their
            // policy value.
            if (fresh.Connection.ClientId.IsEditable) fresh.Connection.ClientId.Value   = model.Connection.ClientId.Value;
            if (fresh.Connection.TenantId.IsEditable) fresh.Connection.TenantId.Value = model.Connection.TenantId.Value;
            shot("assistent-1-verbindung.png");
            wizard.NextCommand.Execute(null);
            Pump();
            log.Add($"Weiter mit Verbindung: Schritt {wizard.Step + 1}");

            var firstDrive = model.DrivesPage.Drives.FirstOrDefault();
            // An invalid URL is tried first and the resulting step and message are logged. The
            // real first drive's URL follows, or an empty string when no drive exists.
            wizard.Drive.Url = "keine-url";
            wizard.NextCommand.Execute(null);
            Pump();
            log.Add($"Ungültige URL: Schritt {wizard.Step + 1}, Meldung „{wizard.Message}“");

            wizard.Drive.Url = firstDrive?.Url ?? "";
            wizard.CheckCommand.Execute(null);
            // Wait allows 30 seconds and pumps in between, like Run in RunScenario.
            Wait(() => IsSettled(wizard.Message));
            log.Add($"Prüfen: {wizard.Message.Replace('\n', ' ')}; Anzeigename übernommen: „{wizard.Drive.DisplayName}“");
            shot("assistent-2-laufwerk.png");

            // Both choices are set in turn; the Teams screenshot is taken between the two
            // assignments.
            wizard.ChoiceTeams = true;
            shot("assistent-2-teams.png");
            wizard.ChoiceDrive = true;
            wizard.NextCommand.Execute(null);
            Pump();
            log.Add($"Weiter: Schritt {wizard.Step + 1}; Zusammenfassung: {wizard.Summary.Replace("\n", " | ")}");
            shot("assistent-3-fertig.png");

            window.Close();
        }
        catch (Exception ex) { log.Add("FEHLER: " + ex); File.WriteAllLines(Path.Combine(folder, "assistent.txt"), log.Concat(bindingErrors.Errors)); return 1; }
        // Binding errors get their prefix only on this success path; the catch writes them raw.
        log.AddRange(bindingErrors.Errors.Select(e => "Bindungsfehler: " + e));
        File.WriteAllLines(Path.Combine(folder, "assistent.txt"), log);
        return bindingErrors.Errors.Count == 0 ? 0 : 2;

        // Polls done every 100 ms with a fixed 30-second limit and returns silently on timeout.
        void Wait(Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done() && DateTime.UtcNow < deadline) { Pump(); Thread.Sleep(100); }
        }
    }

    // Eine Meldung gilt als abgeschlossen, sobald sie nicht leer ist und nicht mehr auf „…“ endet.
    internal static bool IsSettled(string m) => m.Length > 0 && !m.EndsWith("…", StringComparison.Ordinal);

    /// <summary>Meldungen aus Bindungsfehlern der WPF-Datenbindung.</summary>
    private sealed class BindingErrors : TraceListener
    {
        /// <summary>
        /// Filled by the trace source while the windows run and read by the callers after they
        /// finish.
        /// </summary>
        public readonly List<string> Errors = new();
        /// <summary>
        /// Write receives partial text and is ignored, so only complete lines from WriteLine become
        /// entries.
        /// </summary>
        public override void Write(string? message) { }
        /// <summary>
        /// Each non-null line becomes one error entry.
        /// </summary>
        public override void WriteLine(string? message) { if (message is not null) Errors.Add(message); }
    }

    /// <summary>
    /// Runs a nested dispatcher loop until all work queued at a higher priority than
    /// ApplicationIdle has run. That includes bindings, layout and rendering.
    /// </summary>
    private static void Pump()
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        // The idle-priority callback sets Continue to false, which ends PushFrame once the
        // higher-priority queue is empty.
        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Func<bool>)(() => frame.Continue = false));
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Answers value reads from a fixed dictionary first and passes everything else to the wrapped
    /// reader, so policy values can be simulated without writing the registry.
    /// </summary>
    private sealed class OverlayRegistry : IRegistryReader
    {
        private readonly IRegistryReader inner;
        private readonly Dictionary<(SettingsHive, string, string), object> overlay;
        public OverlayRegistry(IRegistryReader inner, Dictionary<(SettingsHive, string, string), object> overlay)
        {
            this.inner = inner; this.overlay = overlay;
        }

        /// <summary>
        /// Only the key path is upper-cased; the hive and the value name must match exactly, with
        /// ordinal string comparison.
        /// </summary>
        public object? GetValue(SettingsHive hive, string keyPath, string name)
            => overlay.TryGetValue((hive, keyPath.ToUpperInvariant(), name), out var value) ? value : inner.GetValue(hive, keyPath, name);

        /// <summary>
        /// Subkey listings come only from the wrapped reader; overlaid values add no subkeys.
        /// </summary>
        public IReadOnlyList<string> GetSubKeyNames(SettingsHive hive, string keyPath) => inner.GetSubKeyNames(hive, keyPath);
    }

    /// <summary>DPI-korrekter Screenshot mit gefülltem Hintergrund.</summary>
    private static void Snapshot(System.Windows.Window window, string file)
    {
        // Only the window content is captured, without its frame; the cast throws when the content
        // is not a FrameworkElement.
        var content = (System.Windows.FrameworkElement)window.Content!;
        // The pixel size is the layout size in device-independent units times the DPI scale. At
        // 150 %, content 1264 units wide becomes a bitmap 1896 pixels wide.
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
        var bitmap = new RenderTargetBitmap(
            (int)(content.ActualWidth * dpi.DpiScaleX), (int)(content.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        // The background is drawn first, so transparent areas of the content show the brush
        // instead of transparent pixels. White is used when the resource is missing or is not a
        // Brush.
        var bg = new DrawingVisual();
        using (var ctx = bg.RenderOpen())
            ctx.DrawRectangle(System.Windows.Application.Current.TryFindResource("SnapshotBackgroundBrush") as Brush ?? Brushes.White, null, new System.Windows.Rect(0, 0, content.ActualWidth, content.ActualHeight));
        bitmap.Render(bg);
        // The content is rendered on top of the background into the same bitmap.
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites an existing file, so a rerun replaces its screenshots.
        using var stream = File.Create(file);
        encoder.Save(stream);
    }
}
