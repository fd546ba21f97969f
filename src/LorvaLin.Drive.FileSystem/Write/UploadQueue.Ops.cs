/*
 * Remote operations for a single reconciled node. Decisions use snap, a locked clone taken at the
 * start, and results go back to the live node n through namespace methods. A file upload runs
 * Snapshot, then UploadFileAsync, then VerifyUploadAsync, then FinishUploadAsync. Snapshot copies
 * the staging file to ".upload" and confirms the version did not move. The upload session is bound
 * to length, QuickXorHash and timestamp so a resumed session never mixes contents.
 * VerifyUploadAsync compares hashes and may return a file the read cache can import.
 * FinishUploadAsync records the version label and editor in _ownUploads, which
 * IsOwnPostProcessingAsync uses to tell changes made by SharePoint itself from foreign edits.
 */
using System;
using System.Diagnostics;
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
    /// <summary>
    /// Fetches the current remote item first. The deletion goes ahead only if that item is
    /// unchanged since the local base, or is a folder with no children unknown here.
    /// </summary>
    private async Task DeleteRemoteAsync(LocalNamespace ns, OverlayNode n, OverlayNode snap, string path, CancellationToken ct)
    {
        var ctx = ns.Context;
        var timer = Steps.Start();
        RemoteItem current;
        try { current = await _remote.GetItemAsync(ctx.DriveId, snap.RemoteId!, ct).ConfigureAwait(false); }
        catch (RemoteException ex) when (ex.Kind == RemoteErrorKind.NotFound)
        {
            // An item already gone remotely counts as deleted.
            ns.DeleteDone(n, null); // bereits gelöscht gilt als erledigt
            Log(LogCategory.Upload, LogSeverity.Info, "Löschen", "Bereits gelöscht", ctx, snap, path, "Das Element war in SharePoint bereits gelöscht.");
            return;
        }

        string? conflict = null;
        // Only files are compared, and only when a base cTag is known; folders fall through to the
        // children check.
        var changed = !snap.IsFolder && snap.BaseCTag is { } snapCTag && current.CTag != snapCTag;
        // A cTag jump caused by SharePoint processing our own last upload is not treated as a
        // conflict.
        if (changed && await IsOwnPostProcessingAsync(ctx, current, path, snap, ct).ConfigureAwait(false)) changed = false; // eigene Nachbearbeitung
        if (changed) conflict = "Die Datei wurde inzwischen in SharePoint geändert; sie wird nicht gelöscht und erscheint wieder.";
        else if (snap.IsFolder && await _remote.HasChildrenAsync(ctx.DriveId, snap.RemoteId!, ct).ConfigureAwait(false))
            conflict = "Der Ordner enthält in SharePoint Elemente, die hier nicht bekannt waren; er wird nicht gelöscht und erscheint wieder.";
        // Records the time spent on the conflict check under that step.
        Steps.End(Step.ConflictCheck, ref timer);
        if (conflict != null)
        {
            // Vor dem Rückstellen wird der lokale Inhalt gesichert
            var staging = ns.Locked(() => n.StagingFile);
            if (staging != null && File.Exists(staging))
                SaveCopy(ctx, n, staging, path, "Löschen nicht ausgeführt, die Datei wurde in SharePoint geändert", null);
            // Revert brings the node back to the current remote state, so the item reappears
            // locally.
            ns.Revert(n, current);
            Telemetry.Drive(ctx.DriveLetter).Conflict(false);
            Log(LogCategory.Conflict, LogSeverity.Warning, "Löschen", "Nicht gelöscht (Konflikt)", ctx, snap, path, conflict);
            _notices.Add(NoticeKind.Conflict, "LorvaLin.Drive – nicht gelöscht", path + ": " + conflict, path, snap.CorrelationId);
            _eventLog.Write(WriteEventIds.Conflict, LogSeverity.Warning, "Löschen nicht ausgeführt" + EventText.On(ctx.DriveLetter) + ": Das Element wurde inzwischen in SharePoint geändert und erscheint wieder." + EventText.Ref(snap.CorrelationId));
            return;
        }
        // When TryBeginRemoteDelete returns false the method returns without a remote call.
        if (!ns.TryBeginRemoteDelete(n)) return;
        // DeleteDone runs only after DeleteAsync returns; EndRemoteDelete runs on every path
        // through the finally.
        try { await _remote.DeleteAsync(ctx.DriveId, snap.RemoteId!, current.ETag, ct).ConfigureAwait(false); ns.DeleteDone(n, current); }
        finally { ns.EndRemoteDelete(n); }
        Log(LogCategory.Upload, LogSeverity.Info, "Löschen in SharePoint", "OK (Papierkorb der Website)", ctx, snap, path, null, etagBefore: current.ETag);
    }

    /// <summary>
    /// Creates the folder under parentRemote, which must already exist (Eligible ensures a parent
    /// id).
    /// </summary>
    private async Task CreateFolderAsync(Registration reg, OverlayNode n, OverlayNode snap, string? parentRemote, string path, CancellationToken ct)
    {
        var ctx = reg.Ns.Context;
        RemoteItem item;
        try { item = await _remote.CreateFolderAsync(ctx.DriveId, parentRemote!, snap.Name, ct).ConfigureAwait(false); }
        catch (RemoteException ex) when (ex.Kind == RemoteErrorKind.Conflict)
        {
            // On a name conflict an existing folder of the same name is adopted. A file of that
            // name, or none found, rethrows the original exception so HandleError handles it.
            var existing = await _remote.GetChildAsync(ctx.DriveId, parentRemote!, snap.Name, ct).ConfigureAwait(false);
            if (existing == null || !existing.IsFolder) throw;
            // Passes -1 as the version, as with every folder sync in this file, since folders have
            // no content version.
            reg.Ns.Synced(n, existing, -1);
            Log(LogCategory.Upload, LogSeverity.Info, "Ordner anlegen in SharePoint", "Zusammengeführt", ctx, snap, path, "In SharePoint gab es bereits einen gleichnamigen Ordner.", itemId: existing.ItemId);
            return;
        }
        // If the node was deleted, renamed or replaced during the request, the outcome is logged
        // and nothing more happens here.
        var outcome = reg.Ns.FirstUploadDone(n, item, -1);
        if (outcome != LocalNamespace.FirstUploadOutcome.Synced) { LogOvertaken(ctx, snap, path, item, outcome); return; } // lokal inzwischen überholt
        Log(LogCategory.Upload, LogSeverity.Info, "Ordner anlegen in SharePoint", "OK", ctx, snap, path, null, itemId: item.ItemId);
    }

    private async Task UploadNewAsync(Registration reg, OverlayNode n, OverlayNode snap, string? parentRemote, string name, string path, Stopwatch sw, CancellationToken ct)
    {
        var ctx = reg.Ns.Context;
        // A first upload whose node has since been deleted or replaced is not started at all.
        if (reg.Ns.FirstUploadObsolete(n)) return; // Knoten inzwischen gelöscht bzw. ersetzt
        // A node without its own staging file borrows the read-cache version first;
        // AdoptCachedContentAsync throws if that version is lost.
        if (snap.StagingFile == null) await AdoptCachedContentAsync(reg.Ns, n, snap, path, ct).ConfigureAwait(false);
        // Snapshot returns the ".upload" copy, the content version it belongs to and its length;
        // the finally block below deletes the copy.
        var (snapshot, version, length) = Snapshot(reg.Ns, n);
        try
        {
        Log(LogCategory.Upload, LogSeverity.Info, "Upload gestartet", "Gestartet", ctx, snap, path, $"Neue Datei, {length:N0} Bytes.");
        string? conflictName = null;
        Uploaded up;
        try
        {
            // The first attempt uses the local name. A Conflict response means a file of that name
            // already exists remotely.
            try { up = await UploadFileAsync(reg.Ns, n, new UploadRequest(ctx.DriveId, null, parentRemote!, name, length), snapshot, ct, firstUpload: true).ConfigureAwait(false); }
            catch (RemoteException ex) when (ex.Kind == RemoteErrorKind.Conflict)
            {
                // Gleichnamige Datei existiert bereits: lokale Fassung unter Konfliktnamen
                conflictName = ConflictName(name);
                // The retry uploads the same snapshot under a conflict name, so the remote file is
                // never overwritten.
                up = await UploadFileAsync(reg.Ns, n, new UploadRequest(ctx.DriveId, null, parentRemote!, conflictName, length), snapshot, ct, firstUpload: true).ConfigureAwait(false);
            }
        }
        catch (UploadAbortedException)
        {
            Log(LogCategory.Upload, LogSeverity.Info, "Upload", "Abgebrochen", ctx, snap, path, "Die neue Datei wurde während ihres ersten Uploads gelöscht, umbenannt bzw. ersetzt; der Upload wurde abgebrochen, in SharePoint entstand nichts.");
            return;
        }
        catch (ContentMismatchException bad)
        {
            // Captured before FirstUploadDone renames the node, so the tree notification can name
            // the old path.
            var previousPath = conflictName != null ? reg.Ns.RelativePathOf(n) : null;
            // The node is linked to the uploaded item even though its content differs, so the next
            // attempt uploads a new version instead of another new file. The exception is then
            // rethrown so HandleError counts the mismatch.
            if (reg.Ns.FirstUploadDone(n, bad.Item, -1, conflictName != null) == LocalNamespace.FirstUploadOutcome.Synced && conflictName != null)
            {
                reg.Notify?.Invoke(new[] { new TreeChange(TreeChangeKind.Removed, previousPath!, false), new TreeChange(TreeChangeKind.Added, reg.Ns.RelativePathOf(n), false) });
                Conflict(reg, snap, path, $"In SharePoint gibt es inzwischen eine andere Datei „{name}“. Die lokale Fassung wurde als „{conflictName}“ gespeichert.");
            }
            throw;
        }
        var item = up.Item;
        // Same pattern as the mismatch branch: the old path is kept for the Removed notification.
        var pathBeforeRename = conflictName != null ? reg.Ns.RelativePathOf(n) : null;
        // version ties the sync to the content version of the snapshot; a later local write stays
        // pending.
        var firstUploadDone = reg.Ns.FirstUploadDone(n, item, version, conflictName != null);
        if (firstUploadDone != LocalNamespace.FirstUploadOutcome.Synced) { LogOvertaken(ctx, snap, path, item, firstUploadDone); return; }
        if (conflictName != null)
        {
            reg.Notify?.Invoke(new[] { new TreeChange(TreeChangeKind.Removed, pathBeforeRename!, false), new TreeChange(TreeChangeKind.Added, reg.Ns.RelativePathOf(n), false) });
            Conflict(reg, snap, path, $"In SharePoint gibt es inzwischen eine andere Datei „{name}“. Die lokale Fassung wurde als „{conflictName}“ gespeichert.");
        }
        // synced: true because FirstUploadDone has already applied the remote item.
        await FinishUploadAsync(reg, n, snap, item, version, up.CacheSource, path, sw, "Neu hochgeladen", ct, synced: true).ConfigureAwait(false);
        }
        finally { TryDelete(snapshot); TryDelete(ServerCopyOf(snapshot)); }
    }

    /// <summary>Zwischenablage der aus SharePoint geladenen Fassung bei der Upload-Prüfung.</summary>
    private static string ServerCopyOf(string snapshot) => snapshot + ".server";

    /// <summary>Ein Knoten ohne eigene lokale Fassung übernimmt seinen Inhalt aus dem Read-Cache; fehlt er dort,
    /// wird er nur geladen, solange SharePoint noch genau diese Fassung hat.</summary>
    private async Task AdoptCachedContentAsync(LocalNamespace ns, OverlayNode n, OverlayNode snap, string path, CancellationToken ct)
    {
        var ctx = ns.Context;
        // Without a remote reference there is no content to adopt; HandleError treats this like
        // any other error.
        if (snap.ContentItemId == null) throw new InvalidOperationException("Keine lokale Fassung vorhanden.");
        var pinned = _cache.PinnedFile(ctx.DriveId, snap.ContentItemId, snap.ContentETag);
        CachedFile? opened = null;
        try
        {
            if (pinned == null)
            {
                RemoteItem? current = null;
                try { current = await _remote.GetItemAsync(ctx.DriveId, snap.ContentItemId, ct).ConfigureAwait(false); }
                catch (RemoteException ex) when (ex.Kind == RemoteErrorKind.NotFound) { }
                // A missing item or a different ETag means the wanted version exists only in
                // version history, so the upload is abandoned.
                if (current == null || current.ETag != snap.ContentETag)
                    throw new LostContentException($"Die lokale Fassung von {path} ist nicht mehr im Read-Cache, und SharePoint hat inzwischen eine andere Fassung (Element {snap.ContentItemId}). Die Fassung liegt dort nur noch im Versionsverlauf; es wird nichts hochgeladen.");
                opened = await _cache.OpenAsync(new DownloadRequest(ctx.DriveId, snap.ContentItemId, snap.ContentETag, current.Size, ctx.DriveLetter, ctx.TargetUrl, path, CorrelationId: snap.CorrelationId), ct).ConfigureAwait(false);
                // The cache names files by drive, item and ETag. A different name means a newer
                // version was downloaded, so nothing is uploaded.
                if (!string.Equals(Path.GetFileName(opened.Path), ReadCache.FileNameFor(ctx.DriveId, snap.ContentItemId, snap.ContentETag), StringComparison.OrdinalIgnoreCase)) // geladen wurde genau die angeforderte Fassung
                    throw new LostContentException($"Die Fassung von {path} hat sich in SharePoint während des Ladens geändert; es wird nichts hochgeladen.");
                pinned = opened.Path;
            }
            var source = pinned;
            // The lambda hands the cache file to EnsureStaging as the source for the node's
            // staging file.
            ns.EnsureStaging(n, false, () => source);
            Log(LogCategory.Upload, LogSeverity.Info, "Lokale Fassung übernommen", "Aus dem Read-Cache", ctx, snap, path, "Die Datei hatte keine eigene lokale Fassung (weggebenannte Sicherung mit wieder normalem Namen); ihr Inhalt wird als neue Datei hochgeladen.");
        }
        finally { opened?.Dispose(); }
    }

    /// <summary>Verweist eine weggebenannte Sicherung noch auf die aktuelle Fassung in SharePoint, wird diese vor dem
    /// Upload der neuen Version in den Read-Cache geladen.</summary>
    private async Task KeepReferencedContentAsync(LocalNamespace ns, OverlayNode snap, RemoteItem current, string path, CancellationToken ct)
    {
        // For each ETag that local backups still reference, only the current remote ETag is
        // downloaded, and only when the cache does not already pin it. This keeps that version
        // available before a new upload replaces it.
        var ctx = ns.Context;
        foreach (var previous in ns.ReferencedContent(current.ItemId))
        {
            if (previous != current.ETag || _cache.PinnedFile(ctx.DriveId, current.ItemId, previous) != null) continue;
            using var copy = await _cache.OpenAsync(new DownloadRequest(ctx.DriveId, current.ItemId, previous, current.Size, ctx.DriveLetter, ctx.TargetUrl, path, CorrelationId: snap.CorrelationId), ct).ConfigureAwait(false);
            Log(LogCategory.Upload, LogSeverity.Info, "Bisherige Fassung gesichert", "In den Read-Cache geladen", ctx, snap, path, "Eine weggebenannte Sicherung verweist noch auf die bisherige Fassung; sie wurde vor dem Upload der neuen Version lokal gesichert.");
        }
    }

    /// <summary>Der erste Upload wurde lokal überholt (gelöscht, weggebenannt oder ersetzt).</summary>
    private void LogOvertaken(JournalContext ctx, OverlayNode snap, string path, RemoteItem item, LocalNamespace.FirstUploadOutcome outcome)
    {
        // Tombstone and Adopted get specific texts; any other non-synced outcome gets the "already
        // known elsewhere" text.
        var line = outcome == LocalNamespace.FirstUploadOutcome.Tombstone
            ? "Während des ersten Uploads lokal gelöscht bzw. weggebenannt: Das neue Element wird wie eine normale Löschung behandelt (nach Ruhezeit bzw. Haltefenster in SharePoint gelöscht) und erscheint nicht wieder."
            : outcome == LocalNamespace.FirstUploadOutcome.Adopted
            ? "Während des ersten Uploads ersetzt (gelöscht bzw. weggebenannt und gleichnamig neu angelegt): Das neue Element übernimmt die neue Fassung als neue Version."
            : "Während des ersten Uploads gelöscht; das Element war inzwischen bereits anderweitig bekannt und bleibt erhalten.";
        Log(LogCategory.Upload, LogSeverity.Info, "Upload", "Überholt", ctx, snap, path, line, itemId: item.ItemId);
    }

    /// <summary>
    /// Runs when the local change and a remote change collide. The local version goes up under a
    /// conflict name, then the node reverts to the remote version.
    /// </summary>
    private async Task ConflictCopyAsync(Registration reg, OverlayNode n, OverlayNode snap, RemoteItem current, string parentRemote,
        string snapshot, long length, string path, CancellationToken ct)
    {
        var ctx = reg.Ns.Context;
        var conflictName = ConflictName(snap.Name);
        RemoteItem copy;
        try
        {
            (copy, _) = await UploadFileAsync(reg.Ns, n, new UploadRequest(ctx.DriveId, null, parentRemote, conflictName, length), snapshot, ct).ConfigureAwait(false);
        }
        catch (ContentMismatchException bad)
        {
            // A conflict copy that arrived with different content is deleted again if possible. A
            // failed cleanup is only logged, and the original mismatch is rethrown.
            try { await _remote.DeleteAsync(ctx.DriveId, bad.Item.ItemId, bad.Item.ETag, ct).ConfigureAwait(false); }
            catch (RemoteException cleanup) { Log(LogCategory.Upload, LogSeverity.Warning, "Upload-Prüfung", "Konfliktkopie nicht entfernt", ctx, snap, path, "Die verfälschte Konfliktkopie „" + conflictName + "“ konnte nicht entfernt werden: " + cleanup.Message, itemId: bad.Item.ItemId); }
            throw;
        }
        // Erst nach vollständiger Konfliktkopie den Knoten auf den Stand in SharePoint zurückstellen
        var oldRel = reg.Ns.RelativePathOf(n);
        // Revert happens only after the conflict copy is fully up, so the local version is never
        // lost in between.
        reg.Ns.Revert(n, current);
        // Adds the uploaded copy to the remote tree under the lock, so it appears locally without
        // waiting for a refresh.
        reg.Ns.Locked(() => reg.Ns.Remote.Apply(new[] { copy }, false));
        // The parent path of the old location: "\A\b.txt" gives "\A". A path without a backslash
        // gives "", so the new entry becomes "\" plus the conflict name.
        var dir = oldRel[..Math.Max(0, oldRel.LastIndexOf('\\'))];
        reg.Notify?.Invoke(new[] { new TreeChange(TreeChangeKind.Modified, oldRel, false), new TreeChange(TreeChangeKind.Added, dir + "\\" + conflictName, false) });
        Conflict(reg, snap, path, $"„{snap.Name}“ wurde gleichzeitig in SharePoint geändert. Ihre Fassung wurde als „{conflictName}“ gespeichert, unter dem Originalnamen steht die Fassung aus SharePoint. Nichts wurde überschrieben.");
    }

    /// <returns>true, wenn danach noch ein Inhalt zu übertragen ist; false, wenn nichts mehr folgt.</returns>
    private async Task<bool> MoveRemoteAsync(Registration reg, OverlayNode n, OverlayNode snap, string? parentRemote, string path, CancellationToken ct)
    {
        var ctx = reg.Ns.Context;
        // null means the parent is unchanged; the name is always passed, either the new one or the
        // current one.
        var newParent = parentRemote != snap.BaseParentId ? parentRemote : null;
        var newName = !string.Equals(snap.Name, snap.BaseName, StringComparison.Ordinal) ? snap.Name : null;
        RemoteItem item;
        try
        {
            item = await _remote.MoveAsync(ctx.DriveId, snap.RemoteId!, newParent, newName ?? snap.Name, ct).ConfigureAwait(false);
        }
        catch (RemoteException ex) when (ex.Kind == RemoteErrorKind.Conflict)
        {
            // Am Ziel gibt es den Namen bereits: das verschobene Element erhält einen Konfliktnamen
            var conflictName = ConflictName(snap.Name);
            // A name clash at the target is resolved by moving under a conflict name and renaming
            // the local node to match.
            item = await _remote.MoveAsync(ctx.DriveId, snap.RemoteId!, newParent, conflictName, ct).ConfigureAwait(false);
            RenameLocal(reg, n, conflictName);
            Conflict(reg, snap, path, $"Am Ziel gibt es in SharePoint bereits „{snap.Name}“. Das Element heißt jetzt „{conflictName}“.");
        }
        catch (RemoteException ex) when (ex.Kind == RemoteErrorKind.NotFound)
        {
            // In SharePoint gelöscht: mit lokalem Inhalt als neue Datei weiter, sonst entfällt die Umbenennung
            if (snap.StagingFile != null) { reg.Ns.Locked(() => { n.RemoteId = null; n.BaseETag = n.BaseCTag = null; }); return true; }
            // Without content there is nothing to keep, so the node reverts to "not existing
            // remotely".
            reg.Ns.Revert(n, null);
            Log(LogCategory.Conflict, LogSeverity.Warning, "Umbenennen/Verschieben", "Element in SharePoint gelöscht", ctx, snap, path, "Das Element wurde in SharePoint gelöscht; die Umbenennung entfällt.");
            return false;
        }
        // Read from the snapshot before Synced, which applies the moved remote item to the node.
        var content = snap.StagingFile;
        reg.Ns.Synced(n, item, -1);
        Log(LogCategory.Upload, LogSeverity.Info, newParent != null ? "Verschieben in SharePoint" : "Umbenennen in SharePoint", "OK",
            ctx, snap, path, $"„{snap.BaseName}“ › „{item.Name}“", itemId: item.ItemId);
        return content != null;
    }

    /// <summary>
    /// Copies the staging file to "&lt;staging&gt;.upload" outside the lock. Afterwards, under the
    /// lock, it confirms that the content version and staging path are unchanged and that no handle
    /// is open. On any change the copy is deleted and SnapshotChangedException is thrown;
    /// HandleError retries it after 2 s.
    /// </summary>
    private static (string snapshot, long version, long length) Snapshot(LocalNamespace ns, OverlayNode n)
    {
        var (staging, version) = ns.Locked(() => (n.StagingFile ?? throw new InvalidOperationException("Keine lokale Fassung vorhanden."), n.ContentVersion));
        var path = staging + ".upload";
        File.Copy(staging, path, overwrite: true);
        if (!ns.Locked(() => n.ContentVersion == version && n.StagingFile == staging && !ns.IsOpenUnlocked(n.Key)))
        {
            TryDelete(path);
            throw new SnapshotChangedException();
        }
        return (path, version, new FileInfo(path).Length);
    }

    /// <summary>Ein Upload mit Prüfsummenvergleich; die Upload-Session ist an Länge, Prüfsumme und Zeitstempel des Inhalts gebunden.</summary>
    private async Task<Uploaded> UploadFileAsync(LocalNamespace ns, OverlayNode n, UploadRequest request, string snapshot, CancellationToken ct, bool firstUpload = false)
    {
        var ctx = ns.Context;
        // The hash is taken from the snapshot copy, the exact bytes that are sent.
        var localHash = QuickXorHash.OfFile(snapshot);
        // Binding has the form "length|hash|ticks", e.g. "1024|<hash>|<ticks>". A resumed session
        // is reused only for identical content.
        var binding = FormattableString.Invariant($"{request.Length}|{localHash}|{File.GetLastWriteTimeUtc(snapshot).Ticks}");
        // Must run before the session store is created, so a session left from other content is
        // cancelled instead of resumed.
        await DiscardStaleSessionAsync(ns, n, binding).ConfigureAwait(false); // Session zu einem anderen Inhalt verwerfen
        RemoteItem item;
        await using (var fs = new FileStream(snapshot, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous))
        {
            var session = new JournalUploadSession(ns, n, firstUpload, binding);
            // The transfer monitor is optional; without one, progress goes only to telemetry.
            using var transfer = Transfers?.Begin(ns.PathOf(n), ctx.DriveLetter + ":", true, request.Length);
            var progress = new MeteredProgress(Telemetry.Drive(ns.Context.DriveLetter), true, transfer is { } y ? new TransferProgress(y) : null);
            item = await _remote.UploadAsync(request, fs, session, progress, ct).ConfigureAwait(false);
            progress.Complete(item.Size); transfer?.Complete();
        }
        // Verification may throw ContentMismatchException. It returns the file the read cache may
        // take over, or null.
        var cacheSource = await VerifyUploadAsync(ns, n, request, item, snapshot, localHash, ct).ConfigureAwait(false);
        return new Uploaded(item, cacheSource);
    }

    /// <summary>Verwirft eine angefangene Upload-Session, die zu einem anderen Inhalt gehört; der Upload beginnt von vorn.</summary>
    private async Task DiscardStaleSessionAsync(LocalNamespace ns, OverlayNode n, string binding)
    {
        // Reads URL and binding together under the lock.
        var (url, bound) = ns.Locked(() => (n.UploadSessionUrl, n.UploadSessionBinding));
        // Nothing to do without a stored session or when its binding matches the current content.
        if (url == null || string.Equals(bound, binding, StringComparison.Ordinal)) return;
        var error = await _remote.CancelUploadSessionAsync(url).ConfigureAwait(false);
        // Clears the stored session only if it is still the one that was cancelled, so a session
        // saved meanwhile is kept.
        ns.Locked(() => { if (n.UploadSessionUrl == url) { n.UploadSessionUrl = null; n.UploadSessionBinding = null; } });
        ns.SaveState(n);
        Log(LogCategory.Upload, error == null ? LogSeverity.Info : LogSeverity.Warning, "Upload-Session verworfen", error == null ? "Neu begonnen" : "Verwerfen fehlgeschlagen, neu begonnen",
            ns.Context, n, ns.PathOf(n),
            (bound == null
                ? "Die angefangene Upload-Session stammt aus einer früheren Version ohne Inhaltsbindung; sie wird verworfen, der Upload beginnt von vorn."
                : "Die Datei wurde nach dem Abbruch des Uploads geändert; die angefangene Upload-Session gehört zum alten Inhalt und wird verworfen, der Upload beginnt von vorn.")
            + (error != null ? " Das Verwerfen der alten Session in SharePoint ist fehlgeschlagen (" + error + "); sie verfällt von selbst." : ""));
    }

    /// <summary>Prüft den hochgeladenen Inhalt gegen die lokale Prüfsumme; Office-Dateien, deren Eigenschaften SharePoint
    /// neu schreibt, werden teilweise verglichen. Liefert die Datei, die der Read-Cache übernehmen kann, oder null.</summary>
    private async Task<string?> VerifyUploadAsync(LocalNamespace ns, OverlayNode n, UploadRequest request, RemoteItem item, string snapshot, string localHash, CancellationToken ct)
    {
        // Decides whether the upload is accepted and which file the read cache may import.
        var ctx = ns.Context; var path = ns.PathOf(n);
        var remoteHash = item.QuickXorHash;
        // When the upload response has no hash, one extra GetItem is tried; its failure is
        // ignored.
        if (remoteHash == null) try { var probe = await _remote.GetItemAsync(ctx.DriveId, item.ItemId, ct).ConfigureAwait(false); remoteHash = probe.QuickXorHash; } catch (RemoteException) { }
        if (remoteHash == null)
        {
            // Ohne Prüfsumme: nur Größenvergleich entscheidet über die Übernahme in den Read-Cache
            Log(LogCategory.Upload, LogSeverity.Warning, "Upload-Prüfung", "Nicht prüfbar", ctx, n, path, "SharePoint hat keine Prüfsumme (quickXorHash) geliefert; der Upload konnte nicht gegen die lokale Fassung geprüft werden.", itemId: item.ItemId);
            // Without any remote hash, the upload is accepted as it is. The snapshot goes into the
            // cache only if the sizes match.
            return item.Size == request.Length ? snapshot : null;
        }
        // Matching hashes accept the upload, and the snapshot becomes the cache source.
        if (string.Equals(remoteHash, localHash, StringComparison.Ordinal)) return snapshot;
        switch (UploadVerifier.Classify(request.Name))
        {
            case UploadVerifier.FileKind.OfficeOpenXml:
                // Fassung aus SharePoint laden und die Teile der Office-Datei vergleichen
                var check = ServerCopyOf(snapshot);
                string downloadedETag;
                await using (var fs = new FileStream(check, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                    downloadedETag = await _remote.DownloadAsync(ctx.DriveId, item.ItemId, fs, null, ct).ConfigureAwait(false);
                // Compares the parts of the two Office packages; only parts present on the server
                // side are ignored.
                var cmp = UploadVerifier.CompareOpenXml(snapshot, check);
                if (cmp.Equal)
                {
                    // The server copy goes into the cache only when the downloaded ETag is empty
                    // or equals the uploaded item's ETag. Otherwise a newer version already exists
                    // remotely.
                    var cacheEqual = string.IsNullOrEmpty(downloadedETag) || string.Equals(downloadedETag, item.ETag, StringComparison.Ordinal); // geladene Fassung ist noch die hochgeladene
                    var extra = cmp.ServerOnly.Count == 0 ? "" : " Nur in SharePoint (ignoriert): " + string.Join(", ", cmp.ServerOnly.Take(10)) + (cmp.ServerOnly.Count > 10 ? $" und {cmp.ServerOnly.Count - 10} weitere" : "") + ".";
                    Log(LogCategory.Upload, LogSeverity.Info, "Upload-Prüfung", "Eigenschaften ergänzt", ctx, n, path,
                        $"SharePoint hat Dokumenteigenschaften bzw. Verpackung der Office-Datei neu geschrieben ({request.Length:N0} › {item.Size:N0} Bytes); alle übrigen Teile der lokalen Fassung liegen unverändert in SharePoint.{extra} " + (cacheEqual ? "Der Read-Cache übernimmt die Fassung aus SharePoint." : "Inzwischen gibt es eine neuere Fassung; sie wird beim nächsten Öffnen geladen."), itemId: item.ItemId);
                    if (cacheEqual) return check;
                    TryDelete(check); return null;
                }
                Log(LogCategory.Upload, LogSeverity.Warning, "Upload-Prüfung", "Inhaltsteil abweichend", ctx, n, path, "Office-Datei: " + cmp.Difference + ".", itemId: item.ItemId);
                TryDelete(check);
                // A differing content part ends in the mismatch exception below.
                break;
            // Binary Office formats cannot be compared. The upload is accepted without a cache
            // source, so the file is downloaded the next time it is opened.
            case UploadVerifier.FileKind.OfficeBinary:
                Log(LogCategory.Upload, LogSeverity.Warning, "Upload-Prüfung", "Nicht vergleichbar", ctx, n, path, $"SharePoint ergänzt bei diesem Office-Format Dokumenteigenschaften ({request.Length:N0} › {item.Size:N0} Bytes); ein Vergleich mit der lokalen Fassung ist nicht möglich. Die Upload-Session ist an den Inhalt gebunden. Die Fassung aus SharePoint wird beim nächsten Öffnen geladen.", itemId: item.ItemId);
                return null;
        }
        // Any other file kind with differing hashes counts as a failed upload.
        throw new ContentMismatchException(item, localHash, remoteHash);
    }

    /// <summary>Der CTag sprang, aber Version und Bearbeiter entsprechen unserem letzten Upload: SharePoint hat den
    /// Inhalt selbst nachbearbeitet, kein Konflikt.</summary>
    private async Task<bool> IsOwnPostProcessingAsync(JournalContext ctx, RemoteItem current, string path, OverlayNode snap, CancellationToken ct)
    {
        // Requires a recorded own upload of this item with both a version label and an editor.
        if (!_ownUploads.TryGetValue(ctx.DriveId + "|" + current.ItemId, out var own) || own.Version == null || own.ModifiedBy == null) return false;
        // A different last editor rules out our own post-processing.
        if (current.LastModifiedById != own.ModifiedBy) return false;
        var version = await _remote.GetVersionLabelAsync(ctx.DriveId, current.ItemId, ct).ConfigureAwait(false);
        // The version label must still be the one recorded after our upload. A new version means
        // someone changed the file.
        if (version != own.Version) return false;
        _log.Write(new LogEntry { Category = LogCategory.Upload, Severity = LogSeverity.Info, Operation = "Konfliktprüfung", Result = "Serverseitige Nachbearbeitung",
            DriveLetter = ctx.DriveLetter, DriveId = ctx.DriveId, ItemId = current.ItemId, LocalPath = path, CorrelationId = snap.CorrelationId,
            Message = "Der Inhaltsstand (cTag) wurde nach unserem Upload von SharePoint selbst angepasst (Version " + version + " unverändert, gleicher Bearbeiter); kein Konflikt." });
        return true;
    }

    /// <summary>
    /// Ends a successful upload. It applies the sync unless the caller already did, imports the
    /// cache source, records the version for the post-processing check and logs the result.
    /// </summary>
    private async Task FinishUploadAsync(Registration reg, OverlayNode n, OverlayNode snap, RemoteItem item, long version, string? cacheSource,
        string path, Stopwatch sw, string what, CancellationToken ct, bool synced = false)
    {
        var ctx = reg.Ns.Context;
        if (!synced) reg.Ns.Synced(n, item, version);
        // Runs after Synced, so the cache entry is keyed by the ETag the node now holds.
        if (cacheSource != null) await _cache.ImportAsync(ctx.DriveId, item.ItemId, item.ETag, cacheSource, path).ConfigureAwait(false);
        var own = await _remote.GetVersionLabelAsync(ctx.DriveId, item.ItemId, ct).ConfigureAwait(false);
        // Keyed "driveId|itemId". A later cTag jump with the same label and editor is then
        // recognised as SharePoint's own post-processing.
        _ownUploads[ctx.DriveId + "|" + item.ItemId] = (own, item.LastModifiedById); // späterer CTag-Sprung durch Nachbearbeitung gilt nicht als fremde Änderung
        _log.Write(new LogEntry { Category = LogCategory.Upload, Severity = LogSeverity.Info, Operation = "Upload", Result = "OK",
            DriveLetter = ctx.DriveLetter, DriveId = ctx.DriveId, ItemId = item.ItemId, LocalPath = path, TargetUrl = ctx.TargetUrl, CorrelationId = snap.CorrelationId, ETagBefore = snap.BaseETag, ETagAfter = item.ETag, VersionAfter = own, SavePattern = snap.SavePattern, DurationMs = sw.ElapsedMilliseconds,
            Message = $"{what}: {item.Size:N0} Bytes{(own != null ? ", Version " + own : "")}." });
    }
}
