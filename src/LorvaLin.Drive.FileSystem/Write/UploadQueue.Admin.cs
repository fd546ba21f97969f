/*
 * Administrative actions on uploads across all registered target contexts. Stuck lists entries;
 * PreviewStop shows what an emergency stop would hit without changing anything. EmergencyStopAsync
 * copies the content of the selected entries into a quarantine folder with a manifest and then
 * closes those entries in the journal. Other actions retry, rename or copy a single entry,
 * re-create quarantined files as new writes, and adopt exported content of other hosts. Single
 * entries are addressed by an id of the form "scope|key", which Find splits at the last '|'. Every
 * action that changes queue state releases _wake so the loop picks the change up.
 * EmergencyStopAsync holds the Gate of each affected registration, so the loop cannot process
 * those scopes while it works.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;
using LorvaLin.Drive.FileSystem.Admin;

namespace LorvaLin.Drive.FileSystem.Write;

public sealed partial class UploadQueue
{
    /// <summary>Betriebsprotokoll für Admin-Aktionen und Pipeline-Ereignisse; ohne Zuweisung unterdrückt.</summary>
    public IOperationsLog Operations { get; set; } = NullOperationsLog.Instance;

    /// <summary>
    /// Builds one StuckUpload per entry. Local pending entries pass through StuckClassifier.IsStuck
    /// unless onlyStuck is false. Entries whose content lives on another host (Elsewhere) are added
    /// unconditionally. Bytes count only when a staging file exists. Elsewhere entries always
    /// report false for local content, and they drop their host when the content is unreachable.
    /// </summary>
    public IReadOnlyList<StuckUpload> Stuck(bool onlyStuck = true)
    {
        var result = new List<StuckUpload>();
        // ToList takes a snapshot of the concurrent dictionary, so registrations added or removed
        // meanwhile do not disturb the enumeration.
        foreach (var r in _regs.Values.ToList())
        {
            var ctx = r.Ns.Context;
            // The third tuple element, flight, fills the same slot that Elsewhere entries fill
            // with their local path or name. EmergencyStopAsync later waits on the second element.
            foreach (var (i, _, flight) in r.Ns.PendingSnapshot())
                if (!onlyStuck || StuckClassifier.IsStuck(i))
                    result.Add(new(ctx.Scope, i.Key, ctx.DriveLetter, ctx.DriveId, flight, StuckClassifier.OperationOf(i),
                        i.StagingFile != null ? i.Size : 0, i.LastChangeUtc, i.Attempts, i.LastError, StuckClassifier.Classify(i),
                        i.ContentHost, i.StagingFile != null && !i.MissingContent, i.RemoteId));
            // Elsewhere nodes bypass the onlyStuck filter, so they show up even in the unfiltered
            // listing.
            foreach (var n in r.Ns.Elsewhere)
                result.Add(new(ctx.Scope, n.Key, ctx.DriveLetter, ctx.DriveId, n.LocalPath ?? n.Name, StuckClassifier.OperationOf(n),
                    n.Size, n.LastChangeUtc, n.Attempts, n.LastError, StuckClassifier.Classify(n),
                    n.ContentUnreachable ? null : n.ElsewhereHost, false, n.RemoteId));
        }
        return result;
    }

    /// <summary>Vorschau ohne Veränderung: Anzahl, Bytes, betroffene Laufwerke, ältester Änderungszeitpunkt, je Grund.</summary>
    public StopPreview PreviewStop(StopScope scope, bool withPaths)
    {
        // Uses the same selection as EmergencyStopAsync, so the count shown here is the number the
        // administrator confirms there.
        var items = Stuck(scope.OnlyStuck).Where(scope.Matches).ToList();
        // Drive letters are deduplicated case-insensitively and then sorted ordinally. The oldest
        // timestamp is null for an empty selection. The per-reason counts are keyed by the
        // readable reason text. The item list itself is returned only when withPaths is set.
        return new(items.Count, items.Sum(i => i.Bytes),
            items.Select(i => i.DriveLetter).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToList(),
            items.Count == 0 ? null : items.Min(i => i.SinceUtc),
            items.GroupBy(i => StuckClassifier.ReasonText(i.Reason)).ToDictionary(g => g.Key, g => g.Count()),
            withPaths ? items : []);
    }

    /// <summary>„Wiederholung jetzt“ für einen gestoppten Eintrag: berührt nie den Inhalt; true = zurückgesetzt.</summary>
    public bool RetryStuck(string id)
    {
        // An unknown id or a ResetAttempts that reports nothing to reset both return false without
        // waking the loop.
        var (r, node) = Find(id);
        if (r == null || !r.Ns.ResetAttempts(node)) return false;
        // _force makes the next loop pass skip the quiet period. The Release wakes the loop
        // immediately instead of waiting for the next tick.
        _force = true; _wake.Release();
        return true;
    }

    /// <summary>„Umbenennen …“ für einen gestoppten Eintrag: neuer Name im selben Ordner; null = ausgeführt.</summary>
    public string? RenameStuck(string id, string newName)
    {
        var (r, node) = Find(id);
        // Find returns a null registration for an id without '|' or with an unknown scope.
        if (r == null) return "Eintrag nicht gefunden.";
        var n = r.Ns.Node(node);
        if (n == null) return "Eintrag nicht gefunden.";
        var old = r.Ns.RelativePathOf(n);
        // The new name replaces only the last path segment: "\A\b.txt" with "c.txt" becomes
        // "\A\c.txt". A path with no backslash gives LastIndexOf -1, so the slice is empty and the
        // target is just newName.
        var target = old[..(old.LastIndexOf('\\') + 1)] + newName; // Ordner bleibt
        // Attempts are reset after a successful rename, so the renamed entry is tried again right
        // away. Its boolean result is not used here. A NamespaceException turns into the returned
        // error text, and the entry is left as it was.
        try { r.Ns.Rename(old, target, Guid.NewGuid(), "LorvaLin.Drive (hängende Uploads)"); r.Ns.ResetAttempts(node); _wake.Release(); return null; }
        catch (NamespaceException ex) { return ex.Message; }
    }

    /// <summary>Kopiert den lokalen Inhalt eines Eintrags, ohne ihn zu entfernen: Der Eintrag bleibt in beiden Fällen,
    /// auch bei fehlgeschlagener Kopie; Rückgabe null = ausgeführt.</summary>
    public string? CopyStuckTo(string id, string targetFile)
    {
        var (r, node) = Find(id);
        // Null propagation folds an unknown registration, an unknown node and a node without
        // staging file into one "no local content" answer.
        var staging = r?.Ns.Node(node)?.StagingFile;
        if (staging == null || !File.Exists(staging)) return "Kein lokaler Inhalt vorhanden.";
        // The hashes that CopyVerified returns are not needed here; only success or the message of
        // the listed exception types is reported.
        try { QuarantineFiles.CopyVerified(staging, targetFile); return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return ex.Message; }
    }

    /// <summary>
    /// Splits at the last '|', so "S|K" yields the registration of scope "S" and node "K". Without
    /// a separator the result is (null, ""). An unknown scope yields a null registration but still
    /// returns the key part.
    /// </summary>
    private (Registration? R, string Node) Find(string id)
    {
        var sep = id.LastIndexOf('|');
        return sep < 0 ? (null, "") : (_regs.TryGetValue(id[..sep], out var r) ? r : null, id[(sep + 1)..]);
    }

    /// <summary>Not-Aus: lagert die ausgewählten Einträge in eine Quarantäne aus und nimmt sie aus dem Journal;
    /// ohne Platz am Ziel wird nur mit zusätzlicher Bestätigung verworfen.</summary>
    public async Task<AdminResult> EmergencyStopAsync(StopScope scope, int confirmedCount, string reason,
        string quarantineRoot, string adminSid, int session, bool discardWithoutQuarantine = false, TimeSpan? waitForHandles = null, CancellationToken ct = default)
    {
        // A blank reason is rejected before anything is read or locked.
        if (string.IsNullOrWhiteSpace(reason)) return AdminResult.Fail("Begründung fehlt.");
        var items = Stuck(scope.OnlyStuck).Where(scope.Matches).ToList();
        // The current selection must match the count the administrator confirmed. If entries were
        // added or finished since the preview, the stop aborts without touching anything.
        if (items.Count != confirmedCount) return AdminResult.Fail(
            $"Die Anzahl hat sich geändert (bestätigt {confirmedCount}, jetzt {items.Count}). Abgebrochen, nichts verändert.");
        // An empty selection succeeds at once and creates no quarantine folder.
        if (items.Count == 0) return new(true, null, 0, 0, null, 0);
        var bytes = items.Sum(i => i.Bytes);
        // One folder per stop, named by local time to the second plus "_S" and the session number,
        // formatted with the invariant culture.
        var dir = Path.Combine(quarantineRoot, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) + "_S" + session.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var free = QuarantineFiles.FreeBytes(quarantineRoot);
        // The space required is the bytes plus 10 % plus 1 MiB; for 100 MB of content that is
        // about 111 MB. Discarding happens only when space is short and discardWithoutQuarantine
        // is set. With enough space the flag has no effect. When FreeBytes returns null, neither
        // discarding nor the failure applies and content is copied.
        var discard = free is { } f && f < bytes + bytes / 10 + 1024 * 1024 && discardWithoutQuarantine;
        // Short on space without the extra confirmation fails before any lock is taken.
        if (free is { } g && g < bytes + bytes / 10 + 1024 * 1024 && !discardWithoutQuarantine)
            return AdminResult.Fail($"Am Ziel der Auslagerung ist zu wenig Platz ({g / 1048576:N0} MB frei, nötig {bytes / 1048576:N0} MB). Anderes Ziel wählen; direktes Verwerfen nur mit zusätzlicher Bestätigung.");
        // Scopes whose registration is no longer in _regs are dropped by OfType.
        var regs = items.Select(i => i.Scope).Distinct(StringComparer.Ordinal).Select(s => _regs.TryGetValue(s, out var r) ? r : null).OfType<Registration>().ToList();
        // held records only gates actually acquired, so the finally block releases exactly those,
        // even if cancellation interrupts the acquisition loop.
        var held = new List<Registration>();
        try
        {
            // With each Gate held, the loop's ProcessAsync cannot start new work for these scopes.
            foreach (var r in regs) { await r.Gate.WaitAsync(ct).ConfigureAwait(false); held.Add(r); }
            // Flight keys have the form "scope|key" (see FlightKey). The trailing '|' keeps a
            // scope from matching another scope that merely starts with the same text.
            var scopes = regs.Select(r => r.Ns.Context.Scope + "|").ToList();
            // Waits for parallel transfers that are already running for these scopes, since
            // holding the Gate does not stop them.
            await Task.WhenAll(_inFlight.Where(kv => scopes.Any(s => kv.Key.StartsWith(s, StringComparison.Ordinal))).Select(kv => kv.Value).ToList()).ConfigureAwait(false);
            var until = DateTime.UtcNow + (waitForHandles ?? TimeSpan.FromSeconds(30));
            // Polls every 250 ms while any selected entry still has the second snapshot flag set.
            // The deadline defaults to 30 s from now.
            while (regs.Any(r => r.Ns.PendingSnapshot().Any(p => p.Item2 && items.Any(i => i.Scope == r.Ns.Context.Scope && i.Key == p.Item1.Key))))
            {
                // Running out of time returns a failure before anything has been copied or closed;
                // the gates are still released in finally.
                if (DateTime.UtcNow > until) return AdminResult.Fail("Es sind noch Dateien geöffnet. Bitte die Anwendungen schließen bzw. den Benutzer abmelden lassen und erneut versuchen. Nichts verändert.");
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            var entries = new List<QuarantineEntry>();
            var resolved = new List<(Registration R, StuckUpload I, long Version)>();
            foreach (var i in items)
            {
                // Finds the held registration for the item's scope.
                var r = regs.First(r => r.Ns.Context.Scope == i.Scope);
                var node = r.Ns.Node(i.Key);
                string? relative = null, sha256 = null, otherHash = null, source = node?.StagingFile;
                // Content is copied only when the staging file still exists and the stop is not
                // discarding. Otherwise the manifest entry carries no file and no hashes.
                if (source != null && File.Exists(source) && !discard)
                {
                    var rel = BackupRelativePath(i.LocalPath);
                    var target = Path.Combine(dir, rel);
                    // Name clashes inside the quarantine folder get a counter starting at 2:
                    // "a.txt", then "a (2).txt", then "a (3).txt".
                    for (var k = 2; File.Exists(target); k++) target = Path.Combine(dir, Path.GetDirectoryName(rel) ?? "", $"{Path.GetFileNameWithoutExtension(rel)} ({k}){Path.GetExtension(rel)}");
                    (sha256, otherHash) = QuarantineFiles.CopyVerified(source, target);
                    relative = Path.GetRelativePath(dir, target);
                }
                entries.Add(new(i.LocalPath, i.DriveLetter, i.DriveId, i.Scope, i.Key, i.RemoteId, i.Operation, i.Bytes,
                    sha256, otherHash, i.SinceUtc, i.Error, relative, i.Host, StuckClassifier.ReasonText(i.Reason)));
                // Keeps the content version seen at copy time for the close step; a node without
                // one passes 0.
                resolved.Add((r, i, node?.ContentVersion ?? 0));
            }
            // The manifest is written before any entry is closed, so a failure up to this point
            // leaves every entry in the journal.
            new QuarantineManifest(DateTime.UtcNow, Environment.MachineName, session, adminSid, reason, discard ? "Verworfen ohne Auslagerung (kein Platz)" : "Ausgelagert", entries).Save(dir);
            var done = 0;
            // Counts the entries that the namespace actually closes.
            foreach (var (r, i, version) in resolved)
                if (i.Reason == StuckReason.OtherHost && !r.Ns.PendingSnapshot().Any(p => p.Item1.Key == i.Key)
                        ? r.Ns.AdminCloseElsewhere(i.Key)
                        : r.Ns.AdminClose(i.Key, version)) done++;
            var summary = $"Not-Aus: {done} von {items.Count} Einträgen ({bytes / 1048576.0:N1} MB) {(discard ? "ohne Auslagerung verworfen (kein Platz am Ziel)" : "ausgelagert")}; Laufwerke {string.Join(", ", items.Select(i => i.DriveLetter).Distinct())}; Begründung: {reason}; Administrator {adminSid}; Ziel {dir}.";
            _log.Write(new LogEntry { Category = LogCategory.Backup, Severity = LogSeverity.Warning, Operation = "Not-Aus", Result = discard ? "Verworfen" : "Ausgelagert", Message = summary });
            Operations.Write(OperationsEvent.EmergencyStopExecuted, LogSeverity.Warning, $"Not-Aus durch {adminSid}: {done} Einträge {(discard ? "verworfen (kein Platz)" : "ausgelagert")}, Laufwerke {string.Join(", ", items.Select(i => i.DriveLetter).Distinct())}, Begründung „{reason}“.", done, bytes);
            // Entries that could not be closed are reported in the message and in the last count;
            // their content is already in quarantine.
            return new(true, done == items.Count ? null : $"{items.Count - done} Einträge haben sich während des Vorgangs geändert und bleiben im Journal (Inhalt trotzdem in der Quarantäne).", done, bytes, dir, items.Count - done);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Copy or manifest errors end the stop here. Files copied so far stay in the
            // quarantine folder.
            return AdminResult.Fail($"Auslagerung fehlgeschlagen ({ex.Message}). Keine Einträge entfernt; bereits kopierte Dateien liegen unter {dir}.");
        }
        finally
        {
            // Gates are released and the loop woken on every exit, including timeout and failure.
            foreach (var r in held) r.Gate.Release();
            _wake.Release(); // Warteschlange wieder aufnehmen
        }
    }

    /// <summary>Re-Import: legt die Dateien einer Quarantäne im eingehängten Laufwerk neu an; Vorhandenes wird nie
    /// überschrieben (neuer Name); je Datei wird die Prüfsumme abgeglichen, ein Bericht bleibt im Quarantäneordner.</summary>
    public AdminResult ReimportQuarantine(string directory)
    {
        QuarantineManifest manifest;
        // Manifest read or parse errors are reported as a failure before any file is examined.
        try { manifest = QuarantineManifest.Load(directory); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { return AdminResult.Fail("Manifest nicht lesbar: " + ex.Message); }
        // done and bytes count re-created files. skipped collects one readable line per file that
        // was not imported.
        var done = 0; var skipped = new List<string>(); long bytes = 0;
        foreach (var e in manifest.WithContent)
        {
            var file = Path.Combine(directory, e.File);
            // A file is imported only if it exists and its SHA-256 equals the manifest value.
            if (!File.Exists(file) || QuarantineFiles.Hashes(file).Sha256 != e.Sha256) { skipped.Add(e.OriginalPath + ": Datei fehlt oder Prüfsumme weicht ab"); continue; }
            // The target must be registered and mounted; files of unmounted targets are only
            // listed as skipped.
            if (!_regs.TryGetValue(e.Scope, out var r) || !r.Mounted) { skipped.Add(e.OriginalPath + ": Laufwerk nicht eingebunden"); continue; }
            var ns = r.Ns;
            // An original path under the mount prefix loses that prefix: "X:\Docs\a.txt" with
            // prefix "X:" becomes "\Docs\a.txt". Otherwise everything from the first backslash on
            // is kept; a path with none is kept whole because Math.Max clamps -1 to 0.
            var relative = e.OriginalPath.StartsWith(ns.LocalPrefix, StringComparison.OrdinalIgnoreCase)
                ? e.OriginalPath[ns.LocalPrefix.Length..] : e.OriginalPath[Math.Max(0, e.OriginalPath.IndexOf('\\'))..];
            // Namespace paths start with a backslash; one is prepended when missing.
            if (!relative.StartsWith('\\')) relative = "\\" + relative;
            if (ns.Find(relative) != null)
            {
                // Vorhandenes wird nicht überschrieben: neuer Name
                var parent = relative[..(relative.LastIndexOf('\\') + 1)];
                var leaf = relative[(relative.LastIndexOf('\\') + 1)..];
                // The first alternative is "a (aus Quarantäne).txt". Further clashes count up from
                // 2, as in "a (aus Quarantäne 2).txt".
                relative = parent + Path.GetFileNameWithoutExtension(leaf) + " (aus Quarantäne)" + Path.GetExtension(leaf);
                for (var k = 2; ns.Find(relative) != null; k++) relative = parent + Path.GetFileNameWithoutExtension(leaf) + $" (aus Quarantäne {k})" + Path.GetExtension(leaf);
            }
            try
            {
                var correlation = Guid.NewGuid();
                // Creates the node and writes its content through the same sequence an ordinary
                // file write uses. The upload queue then treats it as a new local file.
                ns.Create(relative, false, correlation, "LorvaLin.Drive (Re-Import)");
                var node = ns.BeginWrite(relative, correlation);
                // The open/close bracket mirrors a real handle. HandleClosed sits in finally, so a
                // failed copy does not leave the node counted as open; Eligible skips nodes with
                // open handles.
                ns.HandleOpened(node.Key);
                try
                {
                    // EnsureStaging creates the staging file, which is then overwritten with the
                    // quarantined content.
                    var staging = ns.EnsureStaging(node, true, () => null); File.Copy(file, staging, true);
                    ns.Written(node, new FileInfo(staging).Length);
                }
                finally { ns.HandleClosed(node.Key); }
                // bytes takes the size from the manifest, not from the copied file.
                done++; bytes += e.Size;
            }
            catch (Exception ex) when (ex is NamespaceException or IOException or UnauthorizedAccessException) { skipped.Add(e.OriginalPath + ": " + ex.Message); }
        }
        // The report is written on every run, even when nothing was imported, and is named by
        // local time to the second.
        File.WriteAllText(Path.Combine(directory, $"reimport-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.json"),
            System.Text.Json.JsonSerializer.Serialize(new { time = DateTime.Now, host = Environment.MachineName, imported = done, skipped }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        Operations.Write(OperationsEvent.QuarantineReimported, LogSeverity.Info, $"Re-Import aus der Quarantäne: {done} Dateien, {skipped.Count} übersprungen.", done, bytes);
        _log.Write(new LogEntry { Category = LogCategory.Upload, Severity = LogSeverity.Info, Operation = "Re-Import", Result = "OK",
            Message = $"{done} Dateien aus {directory} neu angelegt, {skipped.Count} übersprungen: {string.Join("; ", skipped.Take(20))}" });
        _wake.Release(); // Warteschlange überträgt die neu angelegten Dateien
        // The result is always success. Up to 50 skipped lines form the message, and the skipped
        // count is the last value.
        return new(true, skipped.Count == 0 ? null : string.Join(Environment.NewLine, skipped.Take(50)), done, bytes, directory, skipped.Count);
    }

    /// <summary>Übernimmt exportierte Inhalte verwaister Uploads anderer Rechner dieses Benutzers.</summary>
    public AdminResult ImportOrphans(string shareRoot, string sid)
    {
        // Without host-aware staging there is no host directory to place imported content in, so
        // the import is refused.
        var staging = _journal.Staging;
        if (staging == null) return AdminResult.Fail("Ablage ohne Hostvermerk (Rückfall wie 0.6.x): Import nicht möglich.");
        var mine = Path.Combine(shareRoot, sid);
        // No export folder for this user is not an error; the result is an empty success.
        if (!Directory.Exists(mine)) return new(true, null, 0, 0, null, 0);
        var done = 0; long bytes = 0; var skipped = new List<string>();
        foreach (var r in _regs.Values.ToList())
            foreach (var node in r.Ns.Elsewhere)
            {
                // Nodes whose content is marked unreachable are skipped.
                if (node.ContentUnreachable) continue;
                var owner = node.ElsewhereHost!;
                var folder = Path.Combine(mine, owner);
                // Each owning host has its own export folder; hosts without export.json have
                // exported nothing.
                if (!File.Exists(Path.Combine(folder, "export.json"))) continue; // kein Export dieses Rechners
                var manifest = OrphanExport.LoadManifest(folder);
                // The node's staging file is expressed relative to this host's staging directory
                // and matched case-insensitively against the export manifest.
                var relative = Path.GetRelativePath(staging.HostDirectory, node.StagingFile!);
                var entry = manifest.Files.FirstOrDefault(f => string.Equals(f.RelativePath, relative, StringComparison.OrdinalIgnoreCase));
                if (entry == null) continue;
                // Exported content lies under "ungesendet" in the owner's folder, at the
                // manifest's relative path.
                var from = Path.Combine(folder, "ungesendet", entry.RelativePath);
                try
                {
                    // A missing export file or a SHA-256 mismatch is recorded as skipped, and
                    // nothing is copied.
                    if (!File.Exists(from) || QuarantineFiles.Hashes(from).Sha256 != entry.Sha256) { skipped.Add(node.LocalPath + ": Export fehlt oder Prüfsumme weicht ab"); continue; }
                    // The copy keeps the original staging file name inside a folder named after
                    // the original parent folder, or "import" when there is none. On a clash, a
                    // fresh GUID name under "import" is used instead.
                    var into = staging.NewPath(Path.GetFileName(Path.GetDirectoryName(node.StagingFile)) ?? "import", Path.GetFileName(node.StagingFile!));
                    if (File.Exists(into)) into = staging.NewPath("import", Guid.NewGuid().ToString("N") + ".dat");
                    QuarantineFiles.CopyVerified(from, into);
                    // When the namespace declines the adoption, the new copy is deleted so no
                    // unreferenced .dat file is left behind.
                    if (r.Ns.AdoptElsewhere(node.Key, into, staging.HostName)) { done++; bytes += entry.Size; }
                    else File.Delete(into);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped.Add(node.LocalPath + ": " + ex.Message); }
            }
        // Logging and waking happen only when at least one file was adopted or skipped.
        if (done > 0 || skipped.Count > 0)
        {
            Operations.Write(OperationsEvent.OrphanedUploadsImported, skipped.Count == 0 ? LogSeverity.Info : LogSeverity.Warning, $"Verwaiste Uploads übernommen: {done} Einträge, {skipped.Count} Probleme.", done, bytes);
            _log.Write(new LogEntry { Category = LogCategory.Upload, Severity = LogSeverity.Info, Operation = "Verwaiste Uploads", Result = "Importiert", Message = $"{done} Inhalte aus {mine} übernommen. {string.Join("; ", skipped.Take(20))}" });
            _wake.Release(); // Warteschlange überträgt die übernommenen Inhalte
        }
        // Success is returned even with problems; all skipped lines are joined into the message.
        return new(true, skipped.Count == 0 ? null : string.Join(Environment.NewLine, skipped), done, bytes, mine, skipped.Count);
    }
}
