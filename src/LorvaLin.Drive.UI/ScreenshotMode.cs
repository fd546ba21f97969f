/*
 * Renders the tray-area screenshots for the documentation from demo data. Run creates one
 * ScreenshotKit for the target folder and one TrayController, then captures in fixed order: the
 * context menus, every status window tab, the login window, the log window and mock Windows
 * notifications. RunExpress captures a smaller set the same way. Windows are shown at -20000 and
 * not activated, so they can be laid out and rendered without appearing on screen or taking focus.
 * Both entry points return 0 on success; any exception is written to an error file in the folder,
 * and the method returns 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Logging;
using LorvaLin.Drive.Screenshots;
using Microsoft.Data.Sqlite;
using IpcAgentState = LorvaLin.Drive.Ipc.AgentState;
using Media = System.Windows.Media;

namespace LorvaLin.Drive.UI;

/// <summary>
/// Erzeugt die Fotos für die Dokumentation aus Demodaten.
/// </summary>
internal static class ScreenshotMode
{
    /// <summary>
    /// Runs the capture steps in sequence. An exception in one step skips all later steps, but
    /// files already written stay in the folder. The file-name numbering is spread over the steps:
    /// menus 01–04, status tabs from 11, login 30, log 31, notifications 40–49.
    /// </summary>
    public static int Run(App app, string folder)
    {
        try
        {
            // RunExpress passes the same index file name, so both modes use one index in the
            // folder.
            var kit = new ScreenshotKit(folder, "index-infobereich.tsv");
            var tray = new TrayController(app);
            Menus(kit, tray);
            Status(kit, tray);
            Login(kit);
            Log(kit);
            Notifications(kit);
            return 0;
        }
        catch (Exception ex)
        {
            // The full exception text, including the stack trace, overwrites
            // fehler-infobereich.txt. Apart from the return value 1, this file is the only trace
            // of the failure.
            File.WriteAllText(Path.Combine(folder, "fehler-infobereich.txt"), ex.ToString());
            return 1;
        }
    }

    private static void Menus(ScreenshotKit kit, TrayController tray)
    {
        // Starts from the trial status but sets both states to Error and adds a sign-in hint. The
        // with block then empties drives, pending uploads, UPN and backups, so the menu shows a
        // user who has never signed in.
        var trial = DemoData.Status(DemoData.Trial);
        var stopped = DemoData.Status(DemoData.Trial, IpcAgentState.Error, OverallState.Error, "Bitte einmalig anmelden: Rechtsklick auf das LorvaLin.Drive-Symbol › Anmelden.") with
        {
            Drives = [],
            PendingUploadCount = 0,
            Upn = null,
            Backups = [],
        };
        (AgentStatus? Status, string File, string State)[] cases =
        [
            (trial, "infobereich-01-menue.png", "Laufwerke eingebunden, 3 Änderungen werden hochgeladen, Testzeitraum"),
            (DemoData.Status(DemoData.TrialExpired), "infobereich-02-menue-lizenz-abgelaufen.png", "Lizenz abgelaufen, nur lesen"),
            (stopped, "infobereich-03-menue-anmeldung.png", "Anmeldung erforderlich"),
            (null, "infobereich-04-menue-agent-aus.png", "Hintergrunddienst läuft nicht"),
        ];
        // The array order decides the order of capture; the numbers 01–04 come only from the
        // literal file names.
        foreach (var (status, file, state) in cases)
        {
            Menu(kit, tray, status, file, state);
        }
    }

    /// <summary>Fotos für den Nachtrag zur Express Edition: Menü und Statusfenster mit belegten Laufwerken.</summary>
    public static int RunExpress(App app, string folder)
    {
        try
        {
            var kit = new ScreenshotKit(folder, "index-infobereich.tsv");
            var tray = new TrayController(app);

            // Each Menu call opens, renders and closes its own popup, so the two captures do not
            // affect each other.
            Menu(kit, tray, DemoData.ExpressStatus(), "express-10-menue.png", "Express-Lizenz: Edition und belegte Laufwerke");
            Menu(kit, tray, DemoData.Status(DemoData.TrialExpiredWithOffer), "express-11-menue-testende-angebot.png", "Testzeitraum beendet, Express-Angebot (nur mit ExpressOfferEnabled)");

            // WindowStartupLocation.Manual is needed for Left and Top to take effect. Without it,
            // WPF would position the window itself and it could appear visibly.
            var window = new StatusWindow(tray) { Left = -20000, Top = -20000, ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual };
            window.Show();
            // The window must already be shown before ShowDemo fills it with the Express status
            // and the shared Cache data. Only then is the first tab selected for the capture.
            window.ShowDemo(DemoData.ExpressStatus(), Cache);
            window.Tabs.SelectedIndex = 0;
            kit.Window(window, "express-12-status.png", "Statusfenster, erste Registerkarte", "Express: Edition und nur lesende Laufwerke unter „Hinweise“");
            window.Close();

            // Hinweis wie im Nachtrag beschrieben, mit der Testendeformulierung und dem Angebot.
            var lizenz = DemoData.TrialExpiredWithOffer;
            // The toast text is Notice, OfferText and RequestUrl of the same demo licence joined
            // with single spaces, in that order.
            kit.OnDesktop(Toast("LorvaLin.Drive – Lizenz abgelaufen", lizenz.Notice + " " + lizenz.OfferText + " " + lizenz.RequestUrl),
                "express-13-hinweis-testende-angebot.png", "Benachrichtigung von Windows (Nachbildung mit den Texten des Agents)", "Testzeitraum beendet, Express-Angebot (nur mit ExpressOfferEnabled)", Placement.BottomRight);
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(folder, "fehler-infobereich.txt"), ex.ToString());
            return 1;
        }
    }

    /// <summary>
    /// Opens the tray's demo context menu at an absolute screen point: 480 px left of the work
    /// area's right edge and 20 px below its top. It keeps the dispatcher running so the popup can
    /// open and lay out, renders the popup's own root visual, and places that bitmap on a mock
    /// desktop.
    /// </summary>
    private static void Menu(ScreenshotKit kit, TrayController tray, AgentStatus? status, string file, string state)
    {
        var menu = tray.DemoMenu(status);
        var work = SystemParameters.WorkArea;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
        menu.HorizontalOffset = work.Right - 480;
        menu.VerticalOffset = work.Top + 20;
        menu.IsOpen = true;
        var until = DateTime.UtcNow.AddMilliseconds(900);
        // Wait loop of about 900 ms wall time. Each round calls Pump and then sleeps 30 ms, so
        // there are at most 30 rounds, fewer when Pump itself takes time.
        while (DateTime.UtcNow < until) { ScreenshotKit.Pump(2); Thread.Sleep(30); }

        // Das Popup lebt in einem eigenen Fenster auf der Desktopfläche: Dessen Inhalt wird gerendert, dort läuft
        // auch die Hover-Darstellung der Einträge.
        FrameworkElement root = (PresentationSource.FromVisual(menu)?.RootVisual as FrameworkElement) ?? menu;
        // Forces a layout pass so ActualWidth and ActualHeight are current before they are used as
        // the render size.
        root.UpdateLayout();
        var image = ScreenshotKit.Render(root, root.ActualWidth, root.ActualHeight, Brushes.Transparent);
        // The menu is closed before the next case, so each call starts from a closed popup.
        menu.IsOpen = false;
        // The Image is sized to the bitmap's pixel dimensions with Stretch.None, so the rendered
        // menu is placed unscaled.
        kit.OnDesktop(new Image { Source = image, Width = image.PixelWidth, Height = image.PixelHeight, Stretch = Stretch.None }, file,
            "Infobereich, Kontextmenü (Rechtsklick auf das Symbol)", state, Placement.BottomRight);
    }

    /// <summary>
    /// Expression-bodied property, so every access builds a new object. The per-drive figures add
    /// up to the totals: 820 + 905 + 160 + 49 million bytes = 1,934,000,000 = TotalBytes, and 512 +
    /// 611 + 121 + 40 files = 1284 = TotalFiles. QuotaBytes is 2^32 bytes (4 GiB).
    /// </summary>
    private static CachePageDto Cache => new()
    {
        TotalBytes = 1_934_000_000,
        QuotaBytes = 4_294_967_296,
        TotalFiles = 1284,
        MatchingFiles = 1284,
        VolumeFreeBytes = 442_381_631_488,
        CacheDirectory = "D:\\LorvaLinCache\\S-1-5-21-1004\\cache",
        Profile = "Standard",
        PerDrive =
        [
            new CacheUsageDto("S:", 820_000_000, 512),
            new CacheUsageDto("P:", 905_000_000, 611),
            new CacheUsageDto("T:", 160_000_000, 121),
            new CacheUsageDto("O:", 49_000_000, 40),
        ],
        Entries =
        [
            new CacheEntryDto("Projektplan Halle 3.xlsx", "P:", 2_100_000, DemoData.Ago(7), "geöffnet", true),
            new CacheEntryDto("Preisliste 2027.xlsx", "S:", 1_100_000, DemoData.Ago(1), "wartet auf Upload", true),
            new CacheEntryDto("Baustelle_0412.jpg", "P:", 13_100_000, DemoData.Ago(2), "wartet auf Upload", true),
            new CacheEntryDto("Protokoll Baubesprechung.docx", "P:", 380_000, DemoData.Ago(12), "zwischengespeichert", false),
            new CacheEntryDto("Kalkulation Muster Logistik.xlsx", "T:", 620_000, DemoData.Ago(30), "zwischengespeichert", false),
            new CacheEntryDto("Messekonzept 2027.pptx", "S:", 18_400_000, DemoData.Ago(300), "zwischengespeichert", false),
            new CacheEntryDto("Handbuch Qualitätsmanagement.pdf", "W:", 6_300_000, DemoData.Ago(1560), "zwischengespeichert", false),
        ],
    };

    /// <summary>
    /// Captures each top-level tab of the status window once. The exception is the tab whose header
    /// is "Laufwerke" and whose content is a nested TabControl: it is captured once per sub-tab and
    /// never on its own, because of the continue. All captures share the counter number.
    /// </summary>
    private static void Status(ScreenshotKit kit, TrayController tray)
    {
        var window = new StatusWindow(tray) { Left = -20000, Top = -20000, ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual };
        window.Show();
        window.ShowDemo(DemoData.Status(DemoData.Trial), Cache);
        // Starts at 10 because Tab pre-increments it, so the first file is infobereich-11-…; the
        // "00" format pads single digits, e.g. 11 stays "11".
        var number = 10;

        void Tab(TabItem tab, string slug, string state)
        {
            // For drive sub-tabs the outer tab is selected again each time. The caller has already
            // selected the sub-tab, so the capture shows both selections.
            window.Tabs.SelectedItem = tab;
            kit.Window(window, $"infobereich-{++number:00}-status-{slug}.png", $"Statusfenster, Registerkarte „{tab.Header}“", state);
        }

        foreach (TabItem item in window.Tabs.Items)
        {
            var header = item.Header?.ToString() ?? "";
            if (header == "Laufwerke" && item.Content is TabControl drives)
            {
                foreach (TabItem sub in drives.Items)
                {
                    drives.SelectedItem = sub;
                    Tab(item, "laufwerke-" + Slug(sub.Header?.ToString() ?? ""), $"Unterpunkt „{sub.Header}“");
                }
                continue;
            }
            Tab(item, Slug(header), "Demodaten: Upload läuft, Testzeitraum");
        }
        window.Close();
    }

    /// <summary>
    /// Turns a tab header into a file-name part. It removes every "(number)" together with the
    /// whitespace before it, lowercases, spells out ä/ö/ü/ß, turns every other non-letter/non-digit
    /// into '-', and trims dashes at both ends. Example: "Hängende Uploads (2)" → "hängende
    /// uploads" → "haengende-uploads". Runs of separators are not merged, so "A  B" becomes "a--b".
    /// </summary>
    private static string Slug(string text) =>
        new string(Regex.Replace(text, @"\s*\(\d+\)", "").ToLowerInvariant()
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');

    private static void Login(ScreenshotKit kit)
    {
        // Topmost is switched off so the dialog does not stay in front of later captures while it
        // is shown off-screen.
        var window = new LoginWindow("11111111-2222-3333-4444-555555555555", "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee", LoginMethod.Automatisch)
        {
            Left = -20000, Top = -20000, ShowActivated = false, Topmost = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
        };
        window.Show();
        kit.DialogOnDesktop(window, "infobereich-30-anmeldung.png", "Anmeldefenster", "Einmalige Anmeldung erforderlich", 520, double.NaN);
    }

    /// <summary>
    /// Writes demo entries into a fresh SQLite log in a unique temp directory, then opens the log
    /// window on that file and captures it. The finally block removes the directory again whether
    /// or not the capture succeeded.
    /// </summary>
    private static void Log(ScreenshotKit kit)
    {
        // The Guid in "N" format (32 hex digits, no dashes) gives each run its own directory, so
        // runs do not see each other's data.
        var db = Path.Combine(Path.GetTempPath(), "lorvalin-bildschirmfotos-" + Guid.NewGuid().ToString("N"), "log.db");
        try
        {
            var log = new SqliteActivityLog(db, 30, 100, null);
            foreach (var entry in new LogEntry[]
            {
                Entry(0.5, LogCategory.Upload, LogSeverity.Info, "Hochladen", "OK", "P:\\Halle 3\\Protokoll Baubesprechung.docx", "WINWORD.EXE", "Version 3.0 in SharePoint gespeichert."),
                Entry(0.6, LogCategory.FileOperation, LogSeverity.Info, "Öffnen zum Schreiben", "OK", "P:\\Halle 3\\Protokoll Baubesprechung.docx", "WINWORD.EXE", "Zugriff 0x12019F, Freigabe 0x3, Anlageart 1"),
                Entry(1.2, LogCategory.Download, LogSeverity.Info, "Öffnen (Download)", "OK", "S:\\Preise\\Preisliste 2026.xlsx", "EXCEL.EXE", "1,1 MB in 410 ms geladen."),
                Entry(3, LogCategory.Upload, LogSeverity.Info, "Hochladen", "OK", "T:\\Vertrieb Nord\\Angebote\\Kalkulation Muster Logistik.xlsx", "EXCEL.EXE", "Version 12.0 in SharePoint gespeichert."),
                Entry(7, LogCategory.Conflict, LogSeverity.Warning, "Hochladen", "Konflikt", "P:\\Halle 3\\Projektplan Halle 3.xlsx", "EXCEL.EXE", "Die Datei wurde gleichzeitig in SharePoint geändert; die lokale Fassung liegt als Konfliktkopie daneben."),
                Entry(42, LogCategory.CacheEviction, LogSeverity.Info, "Read-Cache aufräumen", "OK", null, null, "37 Dateien (412 MB) entfernt, länger als 14 Tage nicht benutzt."),
                Entry(95, LogCategory.AgentLifecycle, LogSeverity.Info, "Agent gestartet", "OK", null, null, "LorvaLin.Drive 60.0.0.0, Sitzung 3."),
            })
            {
                // Entries are written in array order; their timestamps come from the ago values,
                // not from the write order.
                log.Write(entry);
            }
            // Waits up to 5 seconds for pending writes and then disposes the log before the window
            // reads the file, so the window sees all seven entries.
            log.FlushAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            log.DisposeAsync().AsTask().GetAwaiter().GetResult();

            // The window reads from the temp file through the delegate, while ShownPath is set
            // separately to a different path.
            var window = new LogWindow(() => db)
            {
                Left = -20000, Top = -20000, ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                ShownPath = "D:\\LorvaLinCache\\S-1-5-21-1004\\log.db",
            };
            window.FromDate.SelectedDate = new DateTime(2026, 10, 26);
            window.Show();
            // Lets queued dispatcher work run after Show before the capture.
            ScreenshotKit.Pump(4);
            kit.Window(window, "infobereich-31-protokoll.png", "Protokollfenster", "Letzte Vorgänge (Demodaten)");
            window.Close();
        }
        finally
        {
            // Pooled SQLite connections can keep log.db open, so they are released first so the
            // directory delete can succeed.
            SqliteConnection.ClearAllPools();
            try
            {
                // Deletes recursively. Only IOException is swallowed, so a leftover temp directory
                // does not fail the run; any other exception from Delete reaches the handler in
                // Run.
                Directory.Delete(Path.GetDirectoryName(db)!, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>Nachbildung des Hinweistexts vom Agent für Benachrichtigungen von Windows.</summary>
    internal static readonly (string File, string Title, string Message, string State)[] NoticeTexts =
    [
        ("infobereich-40-hinweis-testzeitraum.png", "LorvaLin.Drive – Testzeitraum endet bald", DemoData.TrialEnding.Message, "Testzeitraum endet in 5 Tagen"),
        ("infobereich-41-hinweis-testzeitraum-schonfrist.png", "LorvaLin.Drive – Testzeitraum abgelaufen", "Der Testzeitraum ist am 23.10.2026 abgelaufen. Schonfrist: noch 4 Tage (bis einschließlich 30.10.2026) mit vollem Funktionsumfang. Danach können Dateien ohne Lizenz nur noch gelesen werden; ungesendete Änderungen werden immer hochgeladen.", "Schonfrist nach dem Testzeitraum"),
        ("infobereich-42-hinweis-lizenz-abgelaufen.png", "LorvaLin.Drive – Lizenz abgelaufen", "Lizenz abgelaufen – Dateien können gelesen, aber nicht geändert werden. Bitte wenden Sie sich an Ihre IT.", "Lizenz abgelaufen, Schreibversuch"),
        ("infobereich-43-hinweis-bremse.png", "LorvaLin.Drive – Kopieren gebremst", "Kopieren wird gebremst, Upload läuft (8,4 von 10,0 GB).", "Bremse aktiv"),
        ("infobereich-44-hinweis-anderer-host.png", "LorvaLin.Drive – Inhalt auf anderem Host", "Auf RDS-02 liegen noch 2 ungesendete Dateien (14,2 MB). Sie werden hochgeladen, sobald Sie sich wieder an RDS-02 anmelden; bis dahin sind sie hier schreibgeschützt.", "Inhalt auf anderem Host"),
        ("infobereich-45-hinweis-massenkopie.png", "LorvaLin.Drive – größerer Datenumzug", "Das sieht nach einem größeren Datenumzug aus. Die Übertragung kann lange dauern. Für Migrationen empfiehlt sich ein Migrationswerkzeug. Bitte sprechen Sie Ihre IT an.", "Massenkopie erkannt"),
        ("infobereich-46-hinweis-anmeldung-terminalserver.png", "LorvaLin.Drive – Anmeldung umgestellt", "Die Anmeldung von LorvaLin.Drive wurde auf diesem Terminalserver auf den Browser umgestellt. Bitte einmal neu anmelden (Rechtsklick auf das LorvaLin.Drive-Symbol › Anmelden). Ungesendete Änderungen bleiben erhalten und werden danach hochgeladen.", "Anmeldung auf dem Terminalserver auf den Browser umgestellt"),
        ("infobereich-47-hinweis-anmeldung-erforderlich.png", "LorvaLin.Drive – Anmeldung erforderlich", "Die automatische Anmeldung war nicht möglich. Bitte klicken Sie hier oder wählen Sie im Menü „Anmelden …“.", "Anmeldung erforderlich"),
        ("infobereich-48-hinweis-inhalt-nicht-erreichbar.png", "LorvaLin.Drive – Inhalt nicht erreichbar", "2 gespeicherte Änderungen liegen (9,3 MB) im Cache-Verzeichnis, das gerade nicht erreichbar ist. Nichts geht verloren: Sobald das Laufwerk wieder erreichbar ist, wird hochgeladen; bis dahin sind die betroffenen Dateien schreibgeschützt (Konfigurations-App, „Hängende Uploads“).", "Cache-Verzeichnis nicht erreichbar"),
        ("infobereich-49-hinweis-aenderungen-warten.png", "LorvaLin.Drive – Änderungen warten", "3 Änderung(en) sind seit über 15 Minuten noch nicht in SharePoint angekommen. Sie sind lokal gesichert. Details im Statusfenster unter „Schreib-Rückstau“.", "Änderungen warten länger als 15 Minuten"),
    ];

    /// <summary>
    /// One mock toast per NoticeTexts tuple, in array order, each placed at the bottom right. The
    /// first message is taken from DemoData.TrialEnding; the others are inline texts.
    /// </summary>
    private static void Notifications(ScreenshotKit kit)
    {
        foreach (var (file, title, message, state) in NoticeTexts)
        {
            kit.OnDesktop(Toast(title, message), file,
                "Benachrichtigung von Windows (Nachbildung mit den Texten des Agents)", state, Placement.BottomRight);
        }
    }

    /// <summary>Nachbildung einer Benachrichtigung von Windows 11, hell.</summary>
    private static FrameworkElement Toast(string title, string message)
    {
        // The comma-separated family list lets WPF fall back to Segoe UI when the first font is
        // not installed.
        var font = new FontFamily("Segoe UI Variable Text, Segoe UI");
        var header = new DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        // The icon always uses the image for OverallState.Synchronized, whatever the message is
        // about.
        header.Children.Add(new Image { Source = TrayIcons.For(OverallState.Synchronized), Width = 16, Height = 16, Margin = new System.Windows.Thickness(0, 0, 8, 0) });
        var close = new System.Windows.Controls.TextBlock { Text = "✕", FontSize = 11, Foreground = new SolidColorBrush(Media.Color.FromRgb(0x5c, 0x5c, 0x5c)), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // In a DockPanel the last child fills the remaining space. The close mark is therefore
        // docked right and added before the app name, so the name TextBlock is last and takes the
        // rest of the row.
        DockPanel.SetDock(close, System.Windows.Controls.Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new System.Windows.Controls.TextBlock { Text = "LorvaLin.Drive", FontFamily = font, FontSize = 12, Foreground = new SolidColorBrush(Media.Color.FromRgb(0x5c, 0x5c, 0x5c)), VerticalAlignment = System.Windows.VerticalAlignment.Center });

        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(header);
        // Title and message both wrap, so long texts such as the 15-minute backlog notice grow the
        // card's height rather than its width.
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontFamily = font, FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 4) });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = message, FontFamily = font, FontSize = 13, TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = new SolidColorBrush(Media.Color.FromRgb(0x1a, 0x1a, 0x1a)) });

        // The fixed width of 364 sets where the text wraps; the height follows from the content.
        return new Border
        {
            Width = 364,
            Padding = new System.Windows.Thickness(16, 14, 16, 16),
            CornerRadius = new System.Windows.CornerRadius(8),
            Background = new SolidColorBrush(Media.Color.FromRgb(0xf9, 0xf9, 0xf9)),
            BorderBrush = new SolidColorBrush(Media.Color.FromArgb(0x30, 0, 0, 0)),
            BorderThickness = new System.Windows.Thickness(1),
            Child = stack,
        };
    }

    /// <summary>
    /// Builds one demo LogEntry: the timestamp comes from DemoData.Ago(ago), and user, UPN and
    /// machine are the same fixed sample values for every entry. DriveLetter is the first character
    /// of the path, e.g. "P:\\Halle 3\\…" → "P", or null when the path is null; an empty path
    /// string would throw on the range.
    /// </summary>
    internal static LogEntry Entry(double ago, LogCategory c, LogSeverity s, string? op, string? result, string? path, string? process, string message) => new()
    {
        TimestampUtc = DemoData.Ago(ago), Category = c, Severity = s, Operation = op, Result = result,
        LocalPath = path, ProcessName = process, Message = message,
        WindowsUser = "MUSTERFIRMA\\emuster", Upn = "erika.muster@musterfirma.example",
        MachineName = "PC-MUSTER-07", DriveLetter = path?[..1],
    };
}
