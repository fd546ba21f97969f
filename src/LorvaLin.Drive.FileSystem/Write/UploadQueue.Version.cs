using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;

namespace LorvaLin.Drive.FileSystem.Write;

public sealed partial class UploadQueue
{
    /// <summary>Lädt den lokalen Inhalt als neue Version eines bekannten Elements hoch. Wurde der Inhalt inzwischen in
    /// SharePoint geändert, entsteht eine Konfliktkopie; nichts wird überschrieben.</summary>
    private async Task UploadVersionAsync(Registration reg, OverlayNode n, OverlayNode snap, string? parentRemote, string path, Stopwatch sw, CancellationToken ct)
    {
        var ctx = reg.Ns.Context;
        var timer = Steps.Start();
        RemoteItem current;
        try { current = await _remote.GetItemAsync(ctx.DriveId, snap.RemoteId!, ct).ConfigureAwait(false); }
        catch (RemoteException ex) when (ex.Kind == RemoteErrorKind.NotFound)
        {
            // In SharePoint gelöscht: der lokale Inhalt wird als neue Datei hochgeladen
            reg.Ns.Locked(() => { n.RemoteId = null; n.BaseETag = n.BaseCTag = null; });
            Log(LogCategory.Conflict, LogSeverity.Warning, "Neue Version hochladen", "Element in SharePoint gelöscht", ctx, snap, path, "Das Element wurde in SharePoint gelöscht; die lokale Fassung wird als neue Datei hochgeladen.");
            await UploadNewAsync(reg, n, reg.Ns.Locked(n.Clone), parentRemote, snap.Name, path, sw, ct).ConfigureAwait(false);
            return;
        }
        var changed = snap.BaseCTag is { } baseCTag ? current.CTag != baseCTag : snap.BaseETag is { } baseETag && current.ETag != baseETag;
        if (changed && await IsOwnPostProcessingAsync(ctx, current, path, snap, ct).ConfigureAwait(false)) changed = false; // eigene Nachbearbeitung
        Steps.End(Step.ConflictCheck, ref timer);
        var (snapshot, version, length) = Snapshot(reg.Ns, n);
        try
        {
            if (changed)
            {
                await ConflictCopyAsync(reg, n, snap, current, parentRemote!, snapshot, length, path, ct).ConfigureAwait(false);
                return;
            }
            await KeepReferencedContentAsync(reg.Ns, snap, current, path, ct).ConfigureAwait(false);
            Log(LogCategory.Upload, LogSeverity.Info, "Upload gestartet", "Gestartet", ctx, snap, path, $"Neue Version, {length:N0} Bytes.");
            Uploaded up;
            try { up = await UploadFileAsync(reg.Ns, n, new UploadRequest(ctx.DriveId, snap.RemoteId, parentRemote!, snap.Name, length, current.ETag), snapshot, ct).ConfigureAwait(false); }
            catch (ContentMismatchException bad)
            {
                reg.Ns.Synced(n, bad.Item, -1); // neuer Stand in SharePoint ist der eigene: kein Konflikt beim nächsten Versuch
                throw;
            }
            await FinishUploadAsync(reg, n, snap, up.Item, version, up.CacheSource, path, sw, "Neue Version hochgeladen", ct).ConfigureAwait(false);
        }
        finally { TryDelete(snapshot); TryDelete(ServerCopyOf(snapshot)); }
    }

    /// <summary>Sichert einen nicht übertragbaren Eintrag und stellt ihn zurück; gelingt die Sicherung nicht, bleibt er mit
    /// dem Grund im Journal und wird später erneut versucht.</summary>
    private bool TryBackup(Registration reg, OverlayNode n, OverlayNode snap, string path, string reason, string? detail)
    {
        var relative = reg.Ns.RelativePathOf(n);
        try { Backup(reg.Ns, n, reason, detail); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reg.Ns.Locked(() =>
            {
                n.Attempts++;
                n.LastError = reason;
                n.LastErrorKind = "Fehler";
                n.NextAttemptUtc = DateTime.UtcNow.AddMinutes(10);
            });
            reg.Ns.SaveState(n);
            var ctx = reg.Ns.Context;
            _log.Write(new LogEntry { Category = LogCategory.Backup, Severity = LogSeverity.Error, Operation = "Sicherung", Result = "Fehler",
                DriveLetter = ctx.DriveLetter, DriveId = ctx.DriveId, ItemId = snap.RemoteId, LocalPath = path, CorrelationId = snap.CorrelationId,
                ErrorText = ex.Message, Message = path + ": Die Änderung konnte nicht übertragen (" + reason + ") und nicht gesichert werden; sie bleibt lokal gespeichert und wird erneut versucht." });
            return false;
        }
        reg.Notify?.Invoke(new[] { new TreeChange(snap.RemoteId == null ? TreeChangeKind.Removed : TreeChangeKind.Modified, relative, snap.IsFolder) });
        return true;
    }

    /// <summary>Legt einen Eintrag, den SharePoint nicht annimmt, im Sicherungsordner ab; false, solange er geöffnet ist
    /// oder nicht gesichert werden kann.</summary>
    private bool MoveUnsendable(LocalNamespace ns, OverlayNode n, string reason, string? detail)
    {
        if (!_regs.TryGetValue(ns.Context.Scope, out var reg) || ns.PendingItem(n.Key) is not { HasOpenHandles: false }) return false;
        return TryBackup(reg, n, ns.Locked(n.Clone), ns.PathOf(n), reason, detail);
    }
}
