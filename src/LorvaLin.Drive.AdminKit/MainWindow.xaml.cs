/*
 * The main window of the admin kit: it shows the tools as tiles and opens one at a time in a
 * single host area. Each page is built fresh by Open, whether from a tile click or from the
 * command line. Back and window closing both check whether the open page reports itself busy
 * through IBusy. If it is busy, they ask for confirmation and then cancel it. The elevate button
 * restarts the executable with administrator rights and closes this instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LorvaLin.Drive.AdminKit.Views;
using LorvaLin.Drive.Core;

namespace LorvaLin.Drive.AdminKit;

/// <summary>Ein Werkzeug: Schlüssel, Titel, Zeitpunkt, Beschreibung, Symbol und eine Seite, die erst beim Öffnen entsteht.</summary>
public sealed record ToolInfo(string Key, string Title, string When, string Description, string Glyph, System.Func<UserControl> Create)
{
    /// <summary>
    /// When set, the warning marker on the tile becomes visible.
    /// </summary>
    public string? WarningTip { get; init; }
    /// <summary>
    /// A null value means the tool is available; a non-null value replaces the description as the
    /// tile subtitle.
    /// </summary>
    public string? DisabledText { get; init; }

    public bool IsAvailable => DisabledText == null;
    public Visibility WarningVisibility => WarningTip == null ? Visibility.Collapsed : Visibility.Visible;
    public string Subtitle => DisabledText ?? Description;
}

/// <summary>Hauptfenster – die Werkzeuge für Systemhäuser. Jedes gibt es zusätzlich an der Kommandozeile.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Shown at start and restored by Back, where it replaces the "title · when" header set by
    /// Open.
    /// </summary>
    private const string StartLead = "Werkzeuge für Systemhäuser – jedes Werkzeug gibt es auch an der Kommandozeile (ctd-admin).";

    /// <summary>
    /// Open looks up entries by Key, and each Create lambda runs only when its tool is opened. The
    /// licence entry's DisabledText is read from Ui.LicenseUsage.Enabled once, when this static
    /// list is initialised, not on each display.
    /// </summary>
    public static readonly IReadOnlyList<ToolInfo> Tools =
    [
        new("verbindung", "Verbindungsprüfung", "Vor dem Kauf",
            "Antwortzeiten, Durchsatz, Drosselung, TLS-Inspektion, Proxy, VPN, IPv6 – Ergebnis in Benutzersprache, als Ausgangsmessung speicherbar.", "\uE701",
            () => new ConnectionView()),
        new("bereitschaft", "Bereitschaftscheck", "Vor dem Rollout",
            "Cache-Volume, FSLogix, Profile, RDS-Limits, Virenscanner, Anmeldung, Richtlinien und Altlasten; mit Anmeldung auch App-Registrierung und Bibliotheken.", "\uE9D5",
            () => new ReadinessView()),
        new("stresstest", "Stresstest", "Abnahme",
            "Profil wählen, Lauf starten, Fortschritt verfolgen, Bericht öffnen. Ein grüner Bericht ist das Abnahmeprotokoll.", "\uE9F9",
            () => new StressView()),
        new("uploads", "Hängende Uploads und Not-Aus", "Betrieb",
            "Hängende Uploads je Sitzung, Not-Aus mit Quarantäne, Re-Import, Quarantäne löschen, verwaiste Uploads exportieren (Administrator).", "\uE7BA",
            () => new UploadsView()),
        new("diagnose", "Diagnosepaket", "Störung",
            "Ein Klick: Protokolle, Leistungsindikatoren, Ereignisse, Richtlinien, Anmeldespuren, Journal-Statistik – anonymisiert als Zip.", "\uE9CE",
            () => new DiagnoseView()),
        new("lizenz", "Lizenz und Lizenznutzung", "Betrieb",
            "Benutzerlizenz dieses Computers und Orientierungswert für das True-up: mindestens so viele aktive Benutzer im Zeitraum. Mitbestimmungspflichtig.", "\uE8D7",
            () => new LicenseUsageView())
        {
            WarningTip = "Mitbestimmungspflichtig",
            DisabledText = Ui.LicenseUsage.Enabled ? null : "Durch Richtlinie deaktiviert."
        },
        new("vorlagen", "Vorlagen", "Rollout",
            "logman-Datensammler, Intune-Win32-App mit Erkennungsregel, ADMX/ADML, Musterrichtlinien Terminalserver und Tenant-Migration; Intune-Paket erstellen (.intunewin, Profile, Remediations, Compliance).", "\uE8A5",
            () => new TemplatesView()),
        new("anmeldung", "Anmeldung", "Für Prüfungen mit Tenant",
            "Anmeldung für Verbindungsprüfung, Bereitschaftscheck und Stresstest (gemeinsamer, DPAPI-geschützter Token-Cache).", "\uE77B",
            () => new LoginView())
    ];

    /// <summary>
    /// Before the first Open this is null; the ! only suppresses the nullable warning.
    /// </summary>
    internal UserControl Current => _current!;
    private UserControl? _current;

    public MainWindow()
    {
        InitializeComponent();
        TilePanel.ItemsSource = Tools;
        // Determines both the status text and whether the elevate button is shown.
        var admin = AdminOps.IsElevatedAdmin;
        AdminText.Text = admin ? "Mit Administratorrechten" : "Ohne Administratorrechte";
        ElevateButton.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;
        HeaderText.Text = StartLead;
        FooterText.Text = "LorvaLin.Drive Admin-Kit " + ProductInfo.Version + " · Muster IT-Beratung · muster-beratung.example";
    }

    /// <summary>Ein Werkzeug öffnen (Kommandozeile oder Kachel). Die Seite wird erst jetzt erstellt.</summary>
    public void Open(string key)
    {
        // First throws InvalidOperationException for a key that is not in Tools.
        var tool = Tools.First(t => t.Key == key);
        // A new page is created on every Open, so the state of a previously opened page is not
        // reused.
        _current = tool.Create();
        ToolHost.Content = _current;
        ToolHost.Visibility = Visibility.Visible;
        TilePanel.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Visible;
        HeaderText.Text = tool.Title + " · " + tool.When;
    }

    /// <summary>
    /// Expects the clicked element's Tag to hold a tool key string; any other Tag makes the cast
    /// throw.
    /// </summary>
    private void Tile_Click(object sender, RoutedEventArgs e) => Open((string)((FrameworkElement)sender).Tag);

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // If the page is busy and the user declines, nothing changes. Otherwise Cancel is called,
        // even on an idle page. _current is not cleared here, so OnClosing still checks the last
        // opened page.
        if (_current is IBusy { IsBusy: true } && !Ui.Confirm("Das Werkzeug läuft noch. Trotzdem zur Übersicht? Der Lauf wird abgebrochen."))
            return;
        (_current as IBusy)?.Cancel();
        ToolHost.Content = null;
        ToolHost.Visibility = Visibility.Collapsed;
        TilePanel.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Collapsed;
        HeaderText.Text = StartLead;
    }

    private void Elevate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The runas verb triggers the elevation prompt. If the user refuses, Win32Exception is
            // caught, and the window stays open because Close is skipped.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
            { UseShellExecute = true, Verb = "runas" });
            Close();
        }
        catch (Win32Exception) { }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // In silent mode there is no prompt, so a busy tool is cancelled and the window closes.
        // Setting e.Cancel leaves the tool running.
        if (_current is IBusy { IsBusy: true } && !Ui.Silent && !Ui.Confirm("Ein Werkzeug läuft noch. Admin-Kit trotzdem beenden?"))
            e.Cancel = true;
        else
            (_current as IBusy)?.Cancel();
        base.OnClosing(e);
    }
}
