/*
 * Serves as the admin view for a selected agent session and for the local host. The session search
 * fills SessionBox, and Channel() opens a new AdminChannel to the chosen session for every remote
 * action. A stop runs in a fixed order: Preview_Click stores _preview and _previewScope,
 * Confirm_Changed enables StopButton once the typed phrase and a reason are valid, and Stop_Click
 * reuses that stored scope. The quarantine folder a stop returns goes into QFolderBox, where
 * re-import and final deletion read it. Orphan search and export use AdminOps locally without any
 * session.
 */
using System.Windows;
using System.Windows.Controls;
using LorvaLin.Drive.Ipc;

namespace LorvaLin.Drive.AdminKit.Views;

/// <summary>„Hängt fest“: Liste feststeckender Einträge, Vorschau,
/// Zwei-Schritt-Bestätigung und Not-Aus über die geschützte Pipe.</summary>
public partial class UploadsView : UserControl
{
    /// <summary>
    /// Set by Stuck_Click and read by Csv_Click; it stays null until a stuck listing has loaded
    /// successfully.
    /// </summary>
    private PreviewResult? _list;
    /// <summary>
    /// Holds the count that the confirmation phrase is checked against; null or a count of zero
    /// keeps StopButton disabled.
    /// </summary>
    private PreviewResult? _preview;
    /// <summary>
    /// Stop_Click sends this stored request rather than rereading the scope controls, so edits made
    /// after the preview do not change what is stopped.
    /// </summary>
    private StopRequestDto? _previewScope;

    public UploadsView()
    {
        InitializeComponent();
        // The hint is shown only when the process is not elevated.
        AdminHint.Visibility = AdminOps.IsElevatedAdmin ? Visibility.Collapsed : Visibility.Visible;
        ShareBox.Text = Ui.Machine.OrphanShare ?? "";
        QuarantineBox.Text = Ui.Machine.QuarantineRoot ?? "";
    }

    private void Log(string line)
    {
        LogBox.AppendText($"{DateTime.Now:HH:mm:ss} {line}\n");
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Shows an error and returns null when no session is selected; every caller returns on null
    /// before touching the pipe.
    /// </summary>
    private AdminChannel? Channel()
    {
        if (SessionBox.SelectedItem is not SessionItem item)
        {
            Ui.Error("Bitte zuerst eine Sitzung wählen („Sitzungen suchen“)."); return null;
        }
        return new AdminChannel(item.Session, new ServerRequirements());
    }

    /// <summary>Sitzungen mit LorvaLin-Pipe (nicht zenrofen-spezifisch).</summary>
    private async void Sessions_Click(object sender, RoutedEventArgs e) => await Ui.Run(async () =>
    {
        var items = new List<SessionItem>();
        // Each session is queried on its own, so one that fails with one of the listed exception
        // types becomes an "unreachable" row instead of ending the search.
        foreach (var s in AdminChannel.Sessions())
        {
            try
            {
                var client = new AdminChannel(s, new ServerRequirements());
                var status = await client.StatusAsync();
                items.Add(new SessionItem(s, $"Sitzung {s}: {status}"));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or TimeoutException or OperationCanceledException or InvalidOperationException)
            {
                items.Add(new SessionItem(s, $"Sitzung {s}: nicht erreichbar – {ex.Message}"));
            }
        }
        SessionBox.ItemsSource = items;
        // Preselecting the first session lets Channel() work without another click; an empty list
        // sets -1.
        SessionBox.SelectedIndex = items.Count > 0 ? 0 : -1;
        Log(items.Count == 0 ? "Kein Agent mit Admin-Kanal gefunden." : $"{items.Count} Sitzungen gefunden.");
    }, Log);

    private void Paths_Checked(object sender, RoutedEventArgs e)
    {
        // If the user declines, the box is unchecked again; Ui.Silent skips the prompt and leaves
        // it checked.
        if (!Ui.Silent && !Ui.Confirm("Pfade enthalten Datei- und Ordnernamen des Benutzers. Nur anzeigen, wenn es für die Klärung nötig ist (Datenschutz, Mitbestimmung). Anzeigen?"))
            PathsBox.IsChecked = false;
    }

    private async void Stuck_Click(object sender, RoutedEventArgs e)
    {
        var client = Channel();
        if (client == null) return;
        await Ui.Run(async () =>
        {
            // Lists every stuck entry, with paths only when "Pfade anzeigen" is checked.
            var result = await client.PreviewAsync(new StopRequestDto { All = true, OnlyStuck = true, WithPaths = PathsBox.IsChecked == true });
            _list = result;
            StuckGrid.ItemsSource = result.Items.Select(i => new Row(i)).ToList();
            // Bytes are divided twice by 1024, so 5,242,880 bytes shows as "5.0 MB".
            SummaryText.Text = $"{result.Count} hängende Einträge, {result.Bytes / 1024.0 / 1024.0:N1} MB; " + string.Join(", ", result.Reasons.Select(r => $"{r.Key}: {r.Value}"));
            // A nonzero count with no items means the entries came back without per-item rows,
            // which are only filled when paths are requested.
            if (result.Items.Count == 0 && result.Count > 0) SummaryText.Text += " (Einträge erst mit „Pfade anzeigen“ einzeln sichtbar)";
        }, Log);
    }

    private void Csv_Click(object sender, RoutedEventArgs e)
    {
        if (_list == null) { Ui.Error("Zuerst die Liste laden."); return; }
        Directory.CreateDirectory(Ui.ReportDirectory);
        var file = Path.Combine(Ui.ReportDirectory, $"haengende-uploads-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        File.WriteAllText(file, AdminChannel.ToCsv(_list), new System.Text.UTF8Encoding(true));
        Log("CSV: " + file);
        Ui.Open(Path.GetDirectoryName(file)!);
    }

    /// <summary>
    /// Index 0 uses the IDs of the selected grid rows, 1 a drive letter and 2 a drive ID, and any
    /// other index selects all entries. OnlyStuck stays true unless waiting entries are included,
    /// and a blank quarantine box sends null.
    /// </summary>
    private StopRequestDto? Scope()
    {
        var value = ScopeValueBox.Text.Trim();
        var request = new StopRequestDto { OnlyStuck = AlsoWaitingBox.IsChecked != true, QuarantineRoot = string.IsNullOrWhiteSpace(QuarantineBox.Text) ? null : QuarantineBox.Text.Trim() };
        switch (ScopeBox.SelectedIndex)
        {
            case 0:
                // Rows exist only when the listing returned items, so an empty selection is
                // rejected here.
                var ids = StuckGrid.SelectedItems.OfType<Row>().Select(r => r.Item.Id).ToList();
                if (ids.Count == 0) { Ui.Error("Keine Einträge ausgewählt (Liste mit „Pfade anzeigen“ laden und Zeilen markieren)."); return null; }
                return request with { Ids = ids };
            case 1:
            case 2:
                if (value.Length == 0) { Ui.Error("Laufwerk bzw. Drive-ID angeben."); return null; }
                // Both cases copy the shared base request and set only the chosen target field.
                return ScopeBox.SelectedIndex == 1 ? request with { DriveLetter = value } : request with { DriveId = value };
        }
        // Also reached when no scope is selected (index -1).
        return request with { All = true };
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        var client = Channel();
        if (client == null) return;
        var scope = Scope();
        if (scope == null) return;
        await Ui.Run(async () =>
        {
            // Preview and scope are assigned together only on success, so a failed call leaves the
            // previous pair in place.
            _preview = await client.PreviewAsync(scope);
            _previewScope = scope;
            PreviewText.Text = $"{_preview.Count} Einträge, {_preview.Bytes / 1024.0 / 1024.0:N1} MB, Laufwerke {string.Join(", ", _preview.Drives)}, ältester {_preview.OldestUtc?.ToLocalTime():dd.MM.yyyy HH:mm}; " +
                               string.Join(", ", _preview.Reasons.Select(r => $"{r.Key}: {r.Value}"));
            // For a preview of 12 entries the user must type "VERWERFEN 12".
            ConfirmLabel.Text = $"Bestätigung: „VERWERFEN {_preview.Count}“ eintippen";
            // Clearing the box raises Confirm_Changed, which disables StopButton until the phrase
            // matches the new count.
            ConfirmBox.Text = "";
            Log($"Vorschau Sitzung {client.Session}: {_preview.Count} Einträge.");
        }, Log);
    }

    /// <summary>
    /// Enables the stop only with a positive preview count, a matching phrase and a non-blank
    /// reason.
    /// </summary>
    private void Confirm_Changed(object sender, TextChangedEventArgs e)
    {
        // Austauschbarkeit: die Zählung steckt in der
        // Service-Assembly – dieselbe Prüfung wie im Dienst.
        StopButton.IsEnabled = _preview is { Count: > 0 } && LorvaLin.Drive.Core.Admin.QuarantineFiles.ConfirmationMatches(ConfirmBox.Text, _preview.Count) && !string.IsNullOrWhiteSpace(ReasonBox.Text);
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        var client = Channel();
        if (client == null || _preview == null || _previewScope == null) return;
        // Discarding without quarantine needs one more confirmation; declining aborts before any
        // request is sent.
        var discard = NoQuarantineBox.IsChecked == true;
        if (discard && !Ui.Confirm("Ohne Auslagerung werden die Inhalte NICHT in die Quarantäne kopiert, sondern verworfen (nur das Manifest bleibt). Das ist nicht umkehrbar. Wirklich?"))
            return;
        await Ui.Run(async () =>
        {
            // Sends the previewed count, the typed phrase and the trimmed reason together with the
            // stored scope.
            var result = await client.EmergencyStopAsync(_previewScope with { DiscardWithoutQuarantine = discard }, _preview.Count, ConfirmBox.Text, ReasonBox.Text.Trim());
            // Turning a refusal into an exception lets Ui.Run report it through Log.
            if (!result.Ok) throw new InvalidOperationException(result.Error ?? "Not-Aus abgebrochen.");
            Log($"Not-Aus ausgeführt: {result.Count} Einträge, {result.Bytes:N0} Bytes; Quarantäne {result.Directory}.");
            // Later re-import and final deletion take this folder from the text box.
            QFolderBox.Text = result.Directory ?? "";
            Ui.Info($"Not-Aus ausgeführt: {result.Count} Einträge.\nQuarantäne: {result.Directory}");
            // Clearing the preview forces a new preview and confirmation before another stop.
            _preview = null;
            StopButton.IsEnabled = false;
        }, Log);
    }

    private async void Reimport_Click(object sender, RoutedEventArgs e)
    {
        var client = Channel();
        if (client == null) return;
        await Ui.Run(async () =>
        {
            var result = await client.ReimportAsync(QFolderBox.Text.Trim());
            if (!result.Ok) throw new InvalidOperationException(result.Error ?? "Re-Import fehlgeschlagen.");
            Log($"Re-Import: {result.Count} Dateien neu angelegt, {result.Skipped} übersprungen.");
        }, Log);
    }

    private void QDelete_Click(object sender, RoutedEventArgs e)
    {
        // Runs locally through AdminOps, which also receives the typed confirmation and reason, so
        // it needs elevation rather than a session.
        if (!AdminOps.IsElevatedAdmin) { Ui.Error("Endgültiges Löschen nur mit Administratorrechten."); return; }
        if (!Ui.Confirm("Die Quarantäne wird endgültig gelöscht. Das ist nicht umkehrbar. Fortfahren?")) return;
        var result = AdminOps.DeleteQuarantine(QFolderBox.Text.Trim(), QConfirmBox.Text, QReasonBox.Text.Trim());
        if (!result.Ok) { Ui.Error(result.Error ?? "Abgebrochen."); return; }
        Log($"Quarantäne endgültig gelöscht: {result.Count} Dateien, {result.Bytes:N0} Bytes (Ereignis 3032).");
    }

    // ------------------------------------------------------------------
    // Verwaiste Uploads
    // ------------------------------------------------------------------

    private void Orphans_Click(object sender, RoutedEventArgs e)
    {
        // Scans the local cache root directly; no session is needed.
        var orphans = AdminOps.FindOrphans(AdminOps.CacheRoot());
        OrphanList.ItemsSource = orphans.Select(o => new OrphanItem(o.Sid, $"{o.Sid}: {o.Files} Dateien, {o.Bytes / 1024.0 / 1024.0:N1} MB{(o.Legacy ? ", mit Journal bis 0.6.x" : "")}")).ToList();
        Log(orphans.Count == 0 ? "Keine verwaisten Uploads auf diesem Host." : $"{orphans.Count} Benutzer mit verwaisten Uploads.");
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminOps.IsElevatedAdmin) { Ui.Error("Export nur mit Administratorrechten."); return; }
        if (string.IsNullOrWhiteSpace(ShareBox.Text)) { Ui.Error("Freigabe angeben."); return; }
        // Each selected user is exported separately, and a failed result is logged before the loop
        // moves on to the next one.
        foreach (OrphanItem item in OrphanList.SelectedItems)
        {
            var result = AdminOps.ExportOrphans(AdminOps.CacheRoot(), item.Sid, ShareBox.Text.Trim());
            Log(result.Ok ? $"{item.Sid}: {result.Count} Dateien exportiert nach {result.Directory} (am Host bleibt alles liegen)." : $"{item.Sid}: {result.Error}");
        }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var client = Channel();
        if (client == null) return;
        await Ui.Run(async () =>
        {
            // A blank share is sent as null.
            var result = await client.ImportOrphansAsync(string.IsNullOrWhiteSpace(ShareBox.Text) ? null : ShareBox.Text.Trim());
            if (!result.Ok) throw new InvalidOperationException(result.Error ?? "Import fehlgeschlagen.");
            Log($"Übernommen: {result.Count} Dateien, {result.Skipped} übersprungen.");
        }, Log);
    }

    /// <summary>Agent in der Sitzungsauswahl.</summary>
    private sealed record SessionItem(int Session, string Text);

    /// <summary>Markierbare Zeile des verwaisten Bestands; die Zeilen nur
    /// nach der Identität zu vergleichen wäre falsch.</summary>
    private sealed record OrphanItem(string Sid, string Text);

    /// <summary>
    /// Wraps a PreviewItem for grid binding; Size divides by 1024, so 2048 bytes shows "2 KB", and
    /// a missing host shows as empty.
    /// </summary>
    public sealed record Row(PreviewItem Item)
    {
        public string DriveLetter => Item.DriveLetter;
        public string ReasonText => LorvaLin.Drive.Core.Admin.StuckReasons.Text(Item.Reason);
        public string Operation => Item.Operation;
        public string Size => $"{Item.Bytes / 1024.0:N0} KB";
        public string Since => Item.SinceUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        public int Attempts => Item.Attempts;
        public string Host => Item.Host ?? "";
        public string LocalPath => Item.LocalPath;
    }
}
