using System.Diagnostics;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;

namespace LorvaLin.Drive.FileSystem;

public sealed partial class LibraryScope
{
    /// <summary>
    /// Delta-Abgleich: übernimmt die Änderungen seit dem letzten Abgleich (beim ersten Mal den ganzen Bestand)
    /// in Verzeichnisspiegel und Verzeichnisspeicher. Mit <paramref name="notify"/> gehen die Änderungen an die
    /// Ansichten; mit <paramref name="throttleInterval"/> entfällt der Abgleich, wenn der letzte jünger ist
    /// (mehrere Laufwerke teilen sich eine Bibliothek).
    /// </summary>
    public async Task SyncAsync(Guid? corr, bool notify, CancellationToken ct, TimeSpan? throttleInterval = null)
    {
        await Steps.WaitAsync(_syncGate, ct).ConfigureAwait(false);
        try
        {
            if (DateTime.UtcNow - LastSyncUtc < throttleInterval)
                return;

            var sw = Stopwatch.StartNew();
            var step = Steps.Start();
            DeltaResult delta;
            try
            {
                delta = await _remote.GetDeltaAsync(Target.DriveId, _deltaLink, ct).ConfigureAwait(false);
            }
            catch (RemoteException ex) when (ex.Kind == RemoteErrorKind.ResyncRequired && _deltaLink != null)
            {
                // Der Server hat die Delta-Historie verworfen: den Bestand vollständig neu lesen.
                _deltaLink = null;
                delta = await _remote.GetDeltaAsync(Target.DriveId, null, ct).ConfigureAwait(false);
            }
            Steps.End(Step.DeltaProcess, ref step);

            var items = delta.Items;
            if (delta.FullResync)
            {
                // Vollständiger Bestand: was darin fehlt, gibt es nicht mehr.
                var present = items.Select(i => i.ItemId).ToHashSet(StringComparer.Ordinal);
                items = [.. items, .. Tree.Export().Where(i => !present.Contains(i.ItemId)).Select(i => i with { Deleted = true })];
            }
            var changes = Tree.Apply(items, collectChanges: notify);
            await _store.SaveAsync(Target, items, delta.DeltaLink, replaceAll: delta.FullResync, ct).ConfigureAwait(false);
            _deltaLink = delta.DeltaLink;
            _complete = true;
            LastSyncUtc = DateTime.UtcNow;
            if (changes.Count > 0)
                Notify(changes);

            if (delta.Items.Count > 0)
            {
                _log.Write(new LogEntry
                {
                    Category = LogCategory.Library, Severity = LogSeverity.Debug, Operation = "Delta-Abgleich", Result = "OK",
                    DriveLetter = Letter, DriveId = Target.DriveId, DurationMs = sw.ElapsedMilliseconds, CorrelationId = corr,
                    Message = delta.FullResync
                        ? $"„{Label}“: vollständiger Abgleich, {Tree.Count:N0} Elemente."
                        : $"„{Label}“: {delta.Items.Count:N0} Änderungen übernommen, {changes.Count:N0} gemeldet.",
                });
            }
        }
        finally
        {
            _syncGate.Release();
        }
    }
}
