/*
 * Dispatch, error handling and backups for the upload queue. ReconcileAsync picks the remote
 * operation from a snapshot of the node: delete, create, move then upload, or upload only. Every
 * failure goes to HandleError, which picks one of four responses. A changed snapshot is retried in
 * 2 s. A hash mismatch is retried and backed up on the third occurrence. 403, 404 and 400 are
 * backed up at once. Anything else gets exponential backoff. Backup and SaveCopy copy staging
 * content into a timestamped backup folder, add a CSV line and a journal entry, and notify.
 * MoveUnsendable sets aside items whose names or paths SharePoint would reject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;

namespace LorvaLin.Drive.FileSystem.Write;

public sealed partial class UploadQueue
{
    private async Task ReconcileAsync(Registration reg, LocalNamespace.SyncItem item, CancellationToken ct)
    {
        var ns = reg.Ns; var ctx = ns.Context;
        var n = item.Node;
        // Every decision below uses this clone; the live node is changed only through namespace
        // calls.
        var snap = ns.Locked(n.Clone);
        // Taken from the sync item; a null value blocks creates and moves (see Eligible).
        var parentRemote = item.ParentRemoteId;
        var path = ns.PathOf(n);
        var sw = Stopwatch.StartNew();
        try
        {
            // Deletions need no move or upload, so they end here.
            if (snap.Deleted)
            {
                await DeleteRemoteAsync(ns, n, snap, path, ct).ConfigureAwait(false);
                return;
            }
            // Items without a remote id are created: folders directly, files through the
            // first-upload path.
            if (snap.RemoteId == null)
            {
                if (snap.IsFolder) await CreateFolderAsync(reg, n, snap, parentRemote, path, ct).ConfigureAwait(false);
                else await UploadNewAsync(reg, n, snap, parentRemote, snap.Name, path, sw, ct).ConfigureAwait(false);
                return;
            }
            // Ordinal name compare, so a case-only rename also counts as a move.
            var pendingMove = !string.Equals(snap.Name, snap.BaseName, StringComparison.Ordinal) || parentRemote != snap.BaseParentId;
            // When MoveRemoteAsync reports no content left to send, the reconcile is complete.
            if (pendingMove && !await MoveRemoteAsync(reg, n, snap, parentRemote, path, ct).ConfigureAwait(false)) return;
            // Nach dem Verschieben den aktuellen Knotenstand neu auswerten
            var final = ns.Locked(n.Clone);
            if (final.StagingFile == null) return; // nur Umbenennen/Verschieben
            // After a remote deletion the node uploads as a new file under its current name.
            if (final.RemoteId == null) await UploadNewAsync(reg, n, final, parentRemote, final.Name, path, sw, ct).ConfigureAwait(false); // in SharePoint gelöscht: als neue Datei
            else await UploadVersionAsync(reg, n, final, parentRemote, path, sw, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { HandleError(reg, n, snap, path, ex); }
    }

    /// <summary>
    /// Decides the next step for a failed reconcile. The item is retried later, or its content is
    /// backed up and the change reverted.
    /// </summary>
    private void HandleError(Registration reg, OverlayNode n, OverlayNode snap, string path, Exception ex)
    {
        var ctx = reg.Ns.Context;
        var kind = (ex as RemoteException)?.Kind;
        // Errors for a node that is no longer current in the namespace are ignored.
        if (!reg.Ns.IsCurrent(n)) return;
        if (ex is SnapshotChangedException)
        {
            // The content changed during preparation, so the next attempt comes 2 s later without
            // counting an attempt or a failure.
            reg.Ns.Locked(() => { n.NextAttemptUtc = DateTime.UtcNow.AddSeconds(2); }); // Datei wird noch geschrieben: gleich erneut
            return;
        }
        Telemetry.Drive(ctx.DriveLetter).UploadFailure();
        if (ex is ContentMismatchException mismatch)
        {
            // Mismatches are counted separately from ordinary attempts.
            var count = reg.Ns.Locked(() => ++n.ContentMismatches);
            var text = $"Der Inhalt kam in SharePoint nicht unverändert an (Prüfsumme {mismatch.RemoteHash} statt {mismatch.LocalHash}); die Änderung gilt nicht als hochgeladen.";
            _log.Write(new LogEntry { Category = LogCategory.Upload, Severity = LogSeverity.Error, Operation = "Upload-Prüfung",
                Result = count >= 3 ? "Prüfsumme abweichend, gesichert" : "Prüfsumme abweichend, wird wiederholt",
                DriveLetter = ctx.DriveLetter, DriveId = ctx.DriveId, ItemId = mismatch.Item.ItemId, LocalPath = path, CorrelationId = snap.CorrelationId,
                ErrorCode = "Prüfsumme", ErrorText = mismatch.Message, Message = $"{text} Abweichung {count} von 3." });
            // The third mismatch stops retrying; the content moves to the backup folder and the
            // node is reverted.
            if (count >= 3)
            {
                TryBackup(reg, n, snap, path, "Inhalt kam dreimal nicht unverändert in SharePoint an (Prüfsumme abweichend)", mismatch.Message);
                return;
            }
            reg.Ns.Locked(() =>
            {
                n.Attempts++;
                n.LastError = text;
                n.LastErrorKind = "Fehler";
                // The delay grows with the mismatch count: 30 s after the first, 60 s after the
                // second.
                n.NextAttemptUtc = DateTime.UtcNow.AddSeconds(30 * count);
            });
            reg.Ns.SaveState(n);
            return;
        }
        // Access denied, not found and HTTP 400 are treated as not retryable.
        var permanent = kind is RemoteErrorKind.AccessDenied or RemoteErrorKind.NotFound || ex is RemoteException { StatusCode: 400 };
        if (permanent)
        {
            var reason = kind == RemoteErrorKind.AccessDenied ? "Keine Schreibberechtigung in SharePoint (403)"
                : kind == RemoteErrorKind.NotFound ? "Ziel in SharePoint nicht mehr vorhanden (z. B. Ordner gelöscht oder Mitgliedschaft entfallen)"
                : "SharePoint hat den Upload als ungültig abgelehnt (400)";
            // Backs up the content and reverts the node instead of retrying.
            TryBackup(reg, n, snap, path, reason, ex.Message);
            return;
        }
        var attempts = reg.Ns.Locked(() =>
        {
            n.Attempts++;
            // Error texts are cut to 500 characters before being stored in the node.
            n.LastError = ex.Message.Length > 500 ? ex.Message[..500] : ex.Message;
            // The stored kind selects the status text in Backlog.
            n.LastErrorKind = kind == RemoteErrorKind.Throttled ? "Drosselung"
                : ex is HttpRequestException or IOException || kind is RemoteErrorKind.Network or RemoteErrorKind.Timeout or RemoteErrorKind.ServerError ? "Verbindung"
                : "Fehler";
            // Backoff is 10 s × 2^(attempts−1), with the exponent capped at 6 and the result
            // capped at 600 s: 10, 20, 40, 80, 160, 320, then 600 from the 7th attempt on.
            n.NextAttemptUtc = DateTime.UtcNow.AddSeconds(Math.Min(600, 10 * Math.Pow(2, Math.Min(n.Attempts - 1, 6))));
            return n.Attempts;
        });
        reg.Ns.SaveState(n);
        // For the log text, throttling counts as a connection problem, while LastErrorKind above
        // labels it "Drosselung".
        var connection = ex is HttpRequestException or IOException
            || kind is RemoteErrorKind.Network or RemoteErrorKind.Throttled or RemoteErrorKind.Timeout or RemoteErrorKind.ServerError;
        // The HTTP status when known, otherwise the exception type name.
        var code = (ex as RemoteException)?.StatusCode?.ToString() ?? ex.GetType().Name;
        _log.Write(new LogEntry { Category = LogCategory.Upload, Severity = attempts >= 5 ? LogSeverity.Error : LogSeverity.Warning, Operation = "Upload",
            Result = connection ? "Wird wiederholt (Verbindung)" : "Wird wiederholt",
            DriveLetter = ctx.DriveLetter, DriveId = ctx.DriveId, ItemId = snap.RemoteId, LocalPath = path, CorrelationId = snap.CorrelationId,
            ErrorCode = code, ErrorText = ex.Message, Message = $"Versuch {attempts}; die Änderung bleibt lokal gespeichert und wird erneut übertragen." });
        // The notice and event-log entry are raised once, at exactly the fifth attempt. Later
        // attempts only log, at error severity.
        if (attempts == 5)
        {
            var locked = kind == RemoteErrorKind.Locked;
            var text = locked
                ? path + " ist in SharePoint gesperrt (z. B. ausgecheckt oder von einer anderen Anwendung geöffnet). Die Änderung bleibt lokal gespeichert und wird weiter versucht."
                : path + " konnte mehrfach nicht hochgeladen werden (" + ex.Message + "). Die Änderung bleibt lokal gespeichert und wird weiter versucht.";
            _notices.Add(NoticeKind.UploadProblem, "LorvaLin.Drive – Upload verzögert", text, path, snap.CorrelationId);
            _eventLog.Write(WriteEventIds.UploadFailing, LogSeverity.Error, $"Eine Änderung{EventText.On(ctx.DriveLetter)} konnte fünfmal nicht hochgeladen werden ({(locked ? "in SharePoint gesperrt" : code)}). Sie bleibt lokal gespeichert und wird weiter versucht.{EventText.Ref(snap.CorrelationId)}");
        }
    }

    /// <summary>Sichert den lokalen Inhalt eines Knotens in den Sicherungsordner und stellt den Knoten zurück;
    /// liefert den Sicherungspfad oder null, wenn es keinen Inhalt gab.</summary>
    public string? Backup(LocalNamespace ns, OverlayNode n, string reason, string? detail)
    {
        var ctx = ns.Context;
        var path = ns.PathOf(n);
        var staging = ns.Locked(() => n.StagingFile);
        var saved = staging != null && File.Exists(staging) ? SaveCopy(ctx, n, staging, path, reason, detail) : null;
        // Revert runs whether or not a copy was made.
        ns.Revert(n, null);
        if (saved == null)
            _log.Write(new LogEntry { Category = LogCategory.Backup, Severity = LogSeverity.Warning, Operation = "Sicherung", Result = "Verworfen",
                DriveLetter = ctx.DriveLetter, DriveId = ctx.DriveId, ItemId = n.RemoteId, LocalPath = path, TargetUrl = ctx.TargetUrl, CorrelationId = n.CorrelationId,
                ErrorText = detail, Message = path + ": Die Änderung (Umbenennen, Verschieben, Löschen bzw. Ordner) konnte nicht übertragen werden (" + reason + ") und wurde verworfen; es gab keinen Dateiinhalt zu sichern." });
        return saved;
    }

    /// <summary>
    /// One backup root per second of local time. The original path is rebuilt below it by
    /// BackupRelativePath, so "X:\Docs\a.txt" lands at "&lt;root&gt;\X\Docs\a.txt".
    /// </summary>
    private string SaveCopy(JournalContext ctx, OverlayNode n, string staging, string path, string reason, string? detail)
    {
        var root = Path.Combine(_backupDirectory(), DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture));
        var relative = BackupRelativePath(path);
        var target = Path.Combine(root, relative);
        // Creates the folder chain before copying.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Clashes get a counter from 2: "a.txt", "a (2).txt", "a (3).txt".
        for (var k = 2; File.Exists(target); k++)
            target = Path.Combine(Path.GetDirectoryName(target)!, $"{Path.GetFileNameWithoutExtension(relative)} ({k}){Path.GetExtension(relative)}");
        // The copy is made without overwrite; the loop above picked a free name.
        File.Copy(staging, target);
        // The CSV line is added after the copy exists, so the hash describes the saved file.
        AppendManifest(root, path, target, reason, n.CorrelationId);
        _journal.AddBackup(ctx.DriveLetter, path, target, reason, n.CorrelationId);
        var message = $"{path} konnte nicht hochgeladen werden ({reason}). Die Datei wurde gesichert: {target}";
        _log.Write(new LogEntry { Category = LogCategory.Backup, Severity = LogSeverity.Warning, Operation = "Sicherung", Result = "Gesichert",
            DriveLetter = ctx.DriveLetter, DriveId = ctx.DriveId, ItemId = n.RemoteId, LocalPath = path, TargetUrl = ctx.TargetUrl, CorrelationId = n.CorrelationId,
            ErrorText = detail, Message = message });
        _eventLog.Write(WriteEventIds.BackedUp, LogSeverity.Warning, $"Eine Datei{EventText.On(ctx.DriveLetter)} konnte nicht hochgeladen werden und wurde in den Sicherungsordner gesichert ({reason}).{EventText.Ref(n.CorrelationId)}");
        // The notice points at the folder that holds the backup.
        _notices.Add(NoticeKind.Backup, "LorvaLin.Drive – Datei gesichert", message, Path.GetDirectoryName(target), n.CorrelationId);
        return target;
    }

    /// <summary>Ergänzt die Sicherungsliste (CSV) im Sicherungsordner um eine Zeile mit Größe und SHA-256.</summary>
    private void AppendManifest(string root, string path, string target, string reason, Guid correlation)
    {
        // Fields are quoted and inner quotes doubled, e.g. a"b becomes "a""b".
        static string Csv(string v) => "\"" + v.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        try
        {
            long length; string hash;
            using (var fs = File.OpenRead(target))
            {
                length = fs.Length;
                // Hashes the saved copy, not the staging file.
                hash = Convert.ToHexString(SHA256.HashData(fs));
            }
            var file = Path.Combine(root, ManifestFileName);
            // The header is written only when the list file does not exist yet.
            var header = File.Exists(file) ? "" : "Originalpfad;Sicherung;Grund;Größe;SHA-256;Zeit (UTC);Korrelations-ID\r\n";
            // Semicolon-separated with CRLF line ends; size and time use the invariant culture,
            // and the time is UTC.
            var line = string.Join(';', Csv(path), Csv(Path.GetRelativePath(root, target)), Csv(reason), length.ToString(CultureInfo.InvariantCulture), hash,
                DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), correlation.ToString("D")) + "\r\n";
            File.AppendAllText(file, header + line, new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Write(new LogEntry { Category = LogCategory.Backup, Severity = LogSeverity.Warning, Operation = "Sicherungsliste", Result = "Nicht geschrieben",
                LocalPath = path, CorrelationId = correlation, ErrorText = ex.Message,
                Message = "Die Datei ist gesichert (" + target + "), die Sicherungsliste konnte nicht ergänzt werden." });
        }
    }

    /// <summary>Relativer Sicherungspfad: Laufwerksbuchstabe als Ordner, unzulässige Zeichen ersetzt, lange Namen gekürzt.</summary>
    internal static string BackupRelativePath(string path)
    {
        // Empty segments from leading or doubled backslashes are dropped.
        var parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            // A leading drive like "X:" becomes the folder "X".
            var part = i == 0 && parts[0].Length == 2 && parts[0][1] == ':' ? parts[0][..1] : parts[i];
            // Characters not allowed in file names and control characters become '_'.
            part = new string(part.Select(c => c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '|' || char.IsControl(c) ? '_' : c).ToArray());
            // A trailing dot or space is replaced by '_': "name." becomes "name_", and "." becomes
            // "_".
            if (part.EndsWith('.') || part.EndsWith(' ')) part = part[..^1] + "_";
            // Reserved device names get a leading '_'.
            if (SharePointNames.IsDeviceName(part)) part = "_" + part;
            // Segments longer than 200 characters are cut to exactly 200. An extension of up to 20
            // characters is kept: with ".txt", the first 195 characters, "…" and ".txt".
            if (part.Length > 200)
            {
                var ext = Path.GetExtension(part);
                if (ext.Length > 20) ext = "";
                part = part[..(200 - ext.Length - 1)] + "…" + ext;
            }
            // A segment left empty is replaced by '_'.
            parts[i] = part.Length == 0 ? "_" : part;
        }
        return string.Join('\\', parts);
    }

    /// <summary>Legt Einträge mit in SharePoint unzulässigem Namen oder zu langem Pfad beiseite; bekannte Ordner zuerst.</summary>
    public int MoveUnsendable(LocalNamespace ns, bool checkLength = true)
    {
        var moved = 0;
        foreach (var (n, reason, detail) in Unsendable(ns, checkLength, node => node.IsFolder && node.RemoteId != null))
            moved += MoveUnsendable(ns, n, reason, detail) ? 1 : 0;
        foreach (var (n, reason, detail) in Unsendable(ns, checkLength, node => !node.IsFolder || node.RemoteId == null))
            moved += MoveUnsendable(ns, n, reason, detail) ? 1 : 0;
        return moved;
    }

    /// <summary>
    /// Collects offending items with reason, detail and depth. Deleted, local-only, filtered-out
    /// and in-flight items are skipped.
    /// </summary>
    private List<(OverlayNode Node, string Reason, string? Detail)> Unsendable(LocalNamespace ns, bool checkLength, Func<OverlayNode, bool> filter)
    {
        var found = new List<(OverlayNode Node, string Reason, string? Detail, int Depth)>();
        foreach (var item in ns.PendingItems())
        {
            var n = item.Node;
            if (n.Deleted || n.LocalOnly || !filter(n) || _inFlight.ContainsKey(FlightKey(ns, n))) continue;
            var relative = ns.RelativePathOf(n);
            var parts = relative.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            string? reason = null, detail = null;
            // Checks every path segment and stops at the first invalid one, which alone is
            // reported.
            for (var i = 0; i < parts.Length && reason == null; i++)
            {
                // Every segment except the last is a folder. The last is a folder only if the node
                // is one. The first segment is flagged separately.
                var invalid = SharePointNames.InvalidNameReasonFor(parts[i], i < parts.Length - 1 || n.IsFolder, i == 0);
                if (invalid != null)
                {
                    detail = "„" + parts[i] + "“: " + invalid;
                    reason = "Name in SharePoint nicht zulässig";
                }
            }
            // Length is checked only when requested, only if no name problem was found, and only
            // when a server path length can be computed.
            if (reason == null && checkLength && SharePointNames.ServerPathLength(ns.Context.TargetUrl, relative) is { } length && length > SharePointNames.MaxServerPathLength)
            {
                detail = $"{length} von höchstens 400 Zeichen in SharePoint";
                reason = "Pfad zu lang";
            }
            if (reason != null) found.Add((n, reason, detail, parts.Length));
        }
        // Deepest first, so children are handled before their parents.
        return found.OrderByDescending(r => r.Depth).Select(r => (r.Node, r.Reason, r.Detail)).ToList();
    }

    /// <summary>
    /// Reports a conflict through telemetry, the activity log, the event log and a notice.
    /// </summary>
    private void Conflict(Registration reg, OverlayNode snap, string path, string message)
    {
        var ctx = reg.Ns.Context;
        Telemetry.Drive(ctx.DriveLetter).Conflict(true);
        _log.Write(new LogEntry { Category = LogCategory.Conflict, Severity = LogSeverity.Warning, Operation = "Konflikt", Result = "Konfliktkopie",
            DriveLetter = ctx.DriveLetter, DriveId = ctx.DriveId, ItemId = snap.RemoteId, LocalPath = path, CorrelationId = snap.CorrelationId, Message = message });
        _eventLog.Write(WriteEventIds.Conflict, LogSeverity.Warning, "Konflikt" + EventText.On(ctx.DriveLetter) + ": Die Datei wurde gleichzeitig in SharePoint geändert; eine Konfliktkopie wurde angelegt." + EventText.Ref(snap.CorrelationId));
        _notices.Add(NoticeKind.Conflict, "LorvaLin.Drive – Konflikt", message, path, snap.CorrelationId);
    }

    /// <summary>
    /// Renames the local node and tells the mounted view that the old path is gone and the new one
    /// exists.
    /// </summary>
    private static void RenameLocal(Registration reg, OverlayNode n, string newName)
    {
        var before = reg.Ns.RelativePathOf(n);
        reg.Ns.RenameLocal(n, newName);
        var after = reg.Ns.RelativePathOf(n);
        reg.Notify?.Invoke(new[] { new TreeChange(TreeChangeKind.Removed, before, n.IsFolder), new TreeChange(TreeChangeKind.Added, after, n.IsFolder) });
    }

    /// <summary>
    /// Builds "&lt;stem&gt; (Konflikt &lt;user&gt; yyyy-MM-dd HH-mm)&lt;ext&gt;" in local time to
    /// the minute. Characters not allowed in file names are removed from the user name.
    /// </summary>
    public string ConflictName(string name)
    {
        var ext = Path.GetExtension(name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var user = string.Concat(_userName().Split(Path.GetInvalidFileNameChars()));
        return $"{stem} (Konflikt {user} {DateTime.Now:yyyy-MM-dd HH-mm}){ext}";
    }

    /// <summary>
    /// Shared log helper. The item id falls back to the snapshot's remote id, and the ETag before
    /// falls back to the base ETag.
    /// </summary>
    private void Log(LogCategory category, LogSeverity severity, string operation, string result, JournalContext ctx, OverlayNode snap, string path,
        string? message, string? etagBefore = null, string? itemId = null)
    {
        _log.Write(new LogEntry { Category = category, Severity = severity, Operation = operation, Result = result,
            DriveLetter = ctx.DriveLetter, DriveId = ctx.DriveId, ItemId = itemId ?? snap.RemoteId, LocalPath = path, TargetUrl = ctx.TargetUrl,
            CorrelationId = snap.CorrelationId, Message = message, ETagBefore = etagBefore ?? snap.BaseETag, SavePattern = snap.SavePattern });
    }

    /// <summary>
    /// Best-effort delete: I/O and access errors are ignored, so cleanup never masks the real
    /// result.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
