/*
 * Read-only reports on queue and journal state, plus two actions, FlushNow and DrainForeignAsync,
 * that push pending work out. Audit counts pending, missing, elsewhere and orphaned staging
 * content across all registrations. Backlog and Pending derive a kind and a readable status for
 * each pending item; Backlog's order of status checks mirrors Eligible. DriveLabels and
 * PendingRemoteKeys provide lookups keyed by drive id. DrainForeignAsync flushes unmounted
 * registrations that share a drive letter with a new target, then moves whatever is still pending
 * into the backup folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;

namespace LorvaLin.Drive.FileSystem.Write;

public sealed partial class UploadQueue
{
    /// <summary>Zustandsbericht des Journals: ausstehende Einträge, Einträge ohne Inhalt, Inhalte auf anderen Rechnern,
    /// verwaiste .dat-Dateien im Staging und ausstehende Inhalte je Rechner.</summary>
    public sealed record JournalAudit(int PendingCount, long PendingBytes, int MissingCount, long MissingBytes,
        IReadOnlyList<ElsewhereGroup> Elsewhere, int OrphanCount, long OrphanBytes, IReadOnlyList<HostCount> PendingByHost, DateTime? OldestPendingUtc)
    {
        /// <summary>„Journal in Ordnung" nur ohne fehlende Inhalte und ohne verwaiste Dateien — „zu senden" ist im
        /// Tagesbetrieb normal und gehört nicht dazu.</summary>
        public bool Clean => MissingCount == 0 && OrphanCount == 0;
    }
    /// <summary>
    /// One group per host that holds content for pending items elsewhere, with count, bytes and the
    /// oldest change time.
    /// </summary>
    public sealed record ElsewhereGroup(string Host, int Count, long Bytes, DateTime OldestUtc);
    /// <summary>
    /// Pending staged content per host, as reported in JournalAudit.PendingByHost.
    /// </summary>
    public sealed record HostCount(string Host, int Count, long Bytes);
    /// <summary>
    /// Takes a single snapshot of the registrations and their pending nodes, so every count in the
    /// result refers to the same set of items.
    /// </summary>
    public JournalAudit Audit()
    {
        var regs = _regs.Values.ToList();
        var all = regs.SelectMany(r => r.Ns.PendingNodes()).ToList();
        var missing = all.Where(p => p.MissingContent).ToList();
        // Groups by host case-insensitively and sorts the groups by host name.
        var elsewhere = regs.SelectMany(r => r.Ns.Elsewhere).GroupBy(n => n.ElsewhereHost!, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ElsewhereGroup(g.Key, g.Count(), g.Sum(n => n.Size), g.Min(n => n.LastChangeUtc))).OrderBy(g => g.Host, StringComparer.OrdinalIgnoreCase).ToList();
        // Full paths of every staging file still referenced by a node. Any .dat file not in this
        // set counts as an orphan.
        var referenced = new HashSet<string>(regs.SelectMany(r => r.Ns.StagingFiles).Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        var orphans = 0; long orphanBytes = 0;
        // With host-aware staging, both the profile directory (falling back to the read profile
        // directory) and the host directory are scanned. Otherwise only the staging root is
        // scanned. Null or missing roots are dropped, and a root listed twice is scanned once.
        foreach (var root in (_journal.Staging is { } s ? new[] { s.ProfileDirectory ?? s.ReadProfileDirectory, s.HostDirectory } : new[] { _stagingRoot })
                     .Where(r => r != null && Directory.Exists(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Searches all subdirectories. A file in both roots would be counted twice only if the
            // roots overlapped, which Distinct prevents only for identical paths.
            foreach (var file in new DirectoryInfo(root!).EnumerateFiles("*.dat", SearchOption.AllDirectories))
                if (!referenced.Contains(file.FullName)) { orphans++; orphanBytes += file.Length; } // Inhalt ohne Knoten
        }
        // PendingByHost counts only staged items with content present. The host falls back from
        // the item's ContentHost to this host's staging name to the machine name. The oldest
        // change is null when nothing is pending.
        return new(all.Count, all.Sum(p => p.Bytes), missing.Count, missing.Sum(p => p.Bytes), elsewhere, orphans, orphanBytes,
            all.Where(p => p.Staged && !p.MissingContent).GroupBy(p => p.ContentHost ?? _journal.Staging?.HostName ?? Environment.MachineName, StringComparer.OrdinalIgnoreCase)
                .Select(g => new HostCount(g.Key, g.Count(), g.Sum(p => p.Bytes))).ToList(), all.Count == 0 ? null : all.Min(p => p.LastChangeUtc));
    }

    /// <summary>Stößt die Übertragung sofort an, ohne die Ruhezeit abzuwarten.</summary>
    public void FlushNow() { _force = true; _wake.Release(); }

    /// <summary>Optionaler Monitor für laufende Übertragungen.</summary>
    public ITransferMonitor? Transfers { get; set; }
    /// <summary>
    /// Statuses are checked in order and the first match wins, mostly following the checks in
    /// Eligible. For example, an item with an open handle that is also waiting for a retry shows
    /// "Datei noch geöffnet".
    /// </summary>
    public List<BacklogItem> Backlog(ISet<string>? transferring = null)
    {
        var now = DateTime.UtcNow; var result = new List<BacklogItem>();
        foreach (var r in _regs.Values)
            foreach (var i in r.Ns.PendingItems())
            {
                var n = i.Node; var path = r.Ns.PathOf(n);
                // Deleted gives delete. No remote id gives create folder or new upload. A staging
                // file gives new version. Anything else is a rename or move.
                var kind = n.Deleted ? "Löschen" : n.RemoteId == null ? (n.IsFolder ? "Ordner anlegen" : "Neu hochladen") : n.StagingFile != null ? "Neue Version hochladen" : "Umbenennen/Verschieben";
                long bytes = 0;
                // The size is read from the staging file; read errors leave it at 0 instead of
                // failing the whole report.
                if (!n.Deleted && n.StagingFile != null) { try { bytes = new FileInfo(n.StagingFile).Length; } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                // Same condition as the pattern-window check in Eligible: a known item that was
                // deleted or renamed, comparing names case-insensitively.
                var localChange = n.RemoteId != null && (n.Deleted || !string.Equals(n.Name, n.BaseName, StringComparison.OrdinalIgnoreCase));
                // The next attempt in local time as HH:mm, or null when none is scheduled.
                var at = n.NextAttemptUtc?.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
                string status;
                if (transferring != null && transferring.Contains(path)) status = "Wird übertragen";
                else if (i.HasOpenHandles) status = "Datei noch geöffnet";
                else if (n.NextAttemptUtc is { } tryAt && tryAt > now && n.LastError != null) status = n.LastErrorKind switch
                {
                    "Verbindung" => $"Keine Verbindung – nächster Versuch um {at}",
                    "Drosselung" => $"Drosselung durch SharePoint – nächster Versuch um {at}",
                    _ => $"Fehler – Wiederholung um {at}",
                };
                else if (n.Deleted && n.IsFolder && i.HasPendingChildren) status = "Wartet, bis der Inhalt gelöscht ist";
                else if (!n.Deleted && i.ParentRemoteId == null) status = "Wartet auf den Ordner";
                else if (i.WaitsForVacate) status = "Wartet, bis die gleichnamige umbenannte Datei in SharePoint umbenannt ist";
                else if (n.Deleted && now < i.DeleteHoldUntilUtc) status = $"Löschen gehalten, geschützter Ordner (noch {(i.DeleteHoldUntilUtc - now).TotalSeconds:0} s)";
                else if (localChange && !n.IsFolder && now - n.LastChangeUtc < i.PatternWindow) status = $"Beruhigungsfenster (noch {(i.PatternWindow - (now - n.LastChangeUtc)).TotalSeconds:0} s)";
                else if (now - i.QuietSinceUtc < Quiet) status = $"Ruhezeit (noch {(Quiet - (now - i.QuietSinceUtc)).TotalSeconds:0} s)";
                else status = "Wartet auf Übertragung";
                result.Add(new BacklogItem(path, r.Ns.Context.DriveLetter + ":", kind, bytes, status, n.Attempts, n.LastChangeUtc, n.NextAttemptUtc, n.LastError, n.LastErrorKind));
            }
        return result;
    }

    /// <summary>Eingehängte Laufwerke: Drive-ID → lokales Präfix.</summary>
    public Dictionary<string, string> DriveLabels()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // TryAdd keeps the first prefix when two mounted registrations share a drive id.
        foreach (var r in _regs.Values.Where(r => r.Mounted)) result.TryAdd(r.Ns.Context.DriveId, r.Ns.LocalPrefix);
        return result;
    }

    /// <summary>Schlüssel (Drive-ID|Element-ID) aller ausstehenden, bereits in SharePoint bekannten Elemente.</summary>
    public HashSet<string> PendingRemoteKeys()
    {
        // Keys are "driveId|itemId" for pending items that already have a remote id; items not yet
        // uploaded are left out.
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in _regs.Values)
            foreach (var i in r.Ns.PendingItems())
                if (i.Node.RemoteId is { } id) result.Add(r.Ns.Context.DriveId + "|" + id);
        return result;
    }

    /// <summary>Je ausstehende Änderung Art und Grund.</summary>
    public List<PendingUpload> Pending()
    {
        // Uses a shorter reason chain than Backlog: any recorded error takes precedence over open
        // handles and the parent and vacate waits.
        var result = new List<PendingUpload>();
        foreach (var r in _regs.Values)
            foreach (var i in r.Ns.PendingItems())
            {
                var n = i.Node;
                var kind = n.Deleted ? "Löschen" : n.RemoteId == null ? (n.IsFolder ? "Ordner anlegen" : "Neu hochladen") : n.StagingFile != null ? "Neue Version hochladen" : "Umbenennen/Verschieben";
                var reason = n.LastError != null
                    ? "Wird wiederholt"
                    : i.HasOpenHandles ? "Wartet, bis die Datei geschlossen ist"
                    : i.ParentRemoteId == null && !n.Deleted ? "Wartet auf den Ordner"
                    : i.WaitsForVacate ? "Wartet auf das Umbenennen der bisherigen Datei"
                    : "Wartet auf Ruhezeit bzw. Upload";
                result.Add(new PendingUpload(r.Ns.PathOf(n), kind, reason, n.LastChangeUtc, n.LastError, r.Ns.Context.Scope));
            }
        return result;
    }

    /// <summary>Zielwechsel: Ausstehende Änderungen nicht eingehängter Ziele desselben Laufwerksbuchstabens werden
    /// zuerst ins bisherige Ziel hochgeladen; was bis zum Timeout bleibt, wird im Sicherungsordner gesichert, nie im neuen Ziel.</summary>
    public async Task<int> DrainForeignAsync(string letter, string? currentScope, TimeSpan timeout, Guid corr)
    {
        // Only registrations that are not mounted, belong to another scope than the current one,
        // use the same drive letter and still have pending items are drained.
        var foreign = _regs.Values.Where(r => !r.Mounted && r.Ns.Context.Scope != currentScope && string.Equals(r.Ns.Context.DriveLetter, letter, StringComparison.OrdinalIgnoreCase) && r.Ns.PendingCount > 0).ToList();
        if (foreign.Count == 0) return 0;
        var pending = foreign.Sum(r => r.Ns.PendingCount);
        var msg = $"Für {letter}: liegen noch {pending} Änderung(en) für das bisherige Ziel vor. Sie werden zuerst dorthin hochgeladen; gelingt das nicht, werden sie im Sicherungsordner gesichert – nie im neuen Ziel.";
        _log.Write(new LogEntry { Category = LogCategory.TargetChange, Severity = LogSeverity.Warning, Operation = "Zielwechsel", Result = "Ausstehende Änderungen",
            DriveLetter = letter, Message = msg, CorrelationId = corr });
        _eventLog.Write(WriteEventIds.TargetChange, LogSeverity.Warning, msg);
        _notices.Add(NoticeKind.TargetChange, "Laufwerk " + letter + ": Ziel geändert", msg, null, corr);
        // Forces a pass that ignores the quiet period.
        FlushNow();
        var sw = Stopwatch.StartNew();
        // Polls every 500 ms until all foreign registrations are empty or the timeout elapses; no
        // cancellation token is observed.
        while (sw.Elapsed < timeout && foreign.Any(r => r.Ns.PendingCount > 0))
            await Task.Delay(500).ConfigureAwait(false);
        var remaining = 0;
        // Every item still pending after the wait is backed up and reverted through Backup, so
        // nothing is ever sent to the new target.
        foreach (var r in foreign)
            foreach (var i in r.Ns.PendingItems())
            {
                remaining++;
                Backup(r.Ns, i.Node, "Zielwechsel: Upload ins bisherige Ziel nicht möglich", null);
            }
        _log.Write(new LogEntry { Category = LogCategory.TargetChange, Severity = remaining > 0 ? LogSeverity.Warning : LogSeverity.Info,
            Operation = "Zielwechsel", Result = remaining > 0 ? "Teilweise gesichert" : "Alles hochgeladen", DriveLetter = letter, CorrelationId = corr,
            Message = remaining > 0 ? $"{remaining} Änderung(en) im Sicherungsordner gesichert." : "Alle ausstehenden Änderungen sind im bisherigen Ziel angekommen." });
        // Returns the number of items that had to be backed up; 0 means everything reached the
        // previous target.
        return remaining;
    }
}
