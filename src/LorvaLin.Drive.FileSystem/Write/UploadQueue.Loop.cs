/*
 * The background processing loop and the per-registration pass. LoopAsync wakes on _wake or once
 * per Tick, reads and clears _force, and processes every registration under its Gate. Every 30 s
 * it also sweeps, rechecks unreachable content and drops idle unmounted registrations.
 * ProcessLockedAsync orders pending items and hands content-only changes to Scheduler in parallel,
 * tracked in _inFlight under "scope|key". All other changes are reconciled inline, one at a time
 * per registration. Eligible decides whether an item may be sent now.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;

namespace LorvaLin.Drive.FileSystem.Write;

public sealed partial class UploadQueue
{
    /// <summary>Arbeitet alle Registrierungen einmal ab und wartet auf laufende Übertragungen (für Tests).</summary>
    public async Task RunOnceAsync(bool force, CancellationToken ct = default)
    {
        // Processes every registration once and then waits for the parallel transfers that this
        // pass or earlier ones started.
        foreach (var r in _regs.Values.ToList()) await ProcessAsync(r, force, ct).ConfigureAwait(false);
        await Task.WhenAll(_inFlight.Values.ToList()).ConfigureAwait(false);
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // Each exception stays inside the loop body, so the loop keeps running until the token is
        // cancelled.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Returns after a Release or after Tick (1 s), so each registration is visited at
                // least about once per second.
                await _wake.WaitAsync(Tick, ct).ConfigureAwait(false);
                // Read-and-clear: a FlushNow that arrives after this line applies to the next
                // pass.
                var force = _force; _force = false;
                // alle registrierten Namespaces abarbeiten
                foreach (var r in _regs.Values.ToList()) await ProcessAsync(r, force, ct).ConfigureAwait(false);
                // Sweep time is measured from the end of the previous sweep; the first one runs
                // about 30 s after construction.
                if (DateTime.UtcNow - _lastSweep > TimeSpan.FromSeconds(30)) // alle 30 s: Überprüfung und Aufräumen
                {
                    _lastSweep = DateTime.UtcNow;
                    var heal = 0;
                    foreach (var (scope, r) in _regs.ToList())
                    {
                        r.Ns.SweepAll();
                        // Sums the items whose content became reachable again, for the notice
                        // below.
                        heal += r.Ns.RecheckUnreachable();
                        // An unmounted registration is removed only when nothing is pending and
                        // none of its Elsewhere content is unreachable.
                        if (!r.Mounted && r.Ns.PendingCount == 0 && !r.Ns.Elsewhere.Any(e => e.ContentUnreachable)) _regs.TryRemove(scope, out _);
                    }
                    if (heal > 0) // wieder erreichbare Inhalte werden hochgeladen
                    {
                        Operations.Write(OperationsEvent.UnsentContentReachableAgain, LogSeverity.Info, $"Cache-Stammverzeichnis wieder erreichbar: {heal} ungesendete Inhalte werden hochgeladen.", heal);
                        _notices.Add(NoticeKind.RootRecovered, "LorvaLin.Drive – Speicherort wieder erreichbar", $"{heal} gespeicherte {(heal == 1 ? "Änderung wird" : "Änderungen werden")} jetzt hochgeladen.");
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) // Loop darf nie sterben: nach 5 s weiter
            {
                _log.Write(new LogEntry { Category = LogCategory.Throttling, Severity = LogSeverity.Error, Operation = "Upload-Warteschlange", Result = "Fehler",
                    ErrorText = ex.ToString() });
                await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Eine Registrierung innerhalb ihrer Sperre.</summary>
    private async Task ProcessAsync(Registration reg, bool force, CancellationToken ct)
    {
        // Acquires the registration's Gate; the same Gate is held by EmergencyStopAsync, so the
        // two never run against the same scope at once.
        await Steps.WaitAsync(reg.Gate, ct).ConfigureAwait(false);
        try { await ProcessLockedAsync(reg, force, ct).ConfigureAwait(false); }
        finally { reg.Gate.Release(); }
    }

    private async Task ProcessLockedAsync(Registration reg, bool force, CancellationToken ct)
    {
        // Pushes the current Quiet value into the namespace, so a changed Quiet takes effect on
        // the next pass.
        var ns = reg.Ns; ns.QuietPeriod = Quiet;
        // nicht übertragbare Einträge einmal je Stufe aussortieren; Pfadlänge nur bei eingehängtem Laufwerk
        var stage = reg.Mounted ? 2 : 1;
        if (reg.Cleanup < stage) { MoveUnsendable(ns, checkLength: stage == 2); reg.Cleanup = stage; }
        var now = DateTime.UtcNow;
        // One snapshot of pending items is used for both the ordering and the loop.
        var pending = ns.PendingItems();
        // Anlagen und Änderungen flach nach Tiefe, Löschungen tief zuerst.
        foreach (var item in pending.Where(i => !i.Node.Deleted).OrderBy(i => i.Depth).ThenBy(i => i.Node.LastChangeUtc)
                     .Concat(pending.Where(i => i.Node.Deleted).OrderByDescending(i => i.Depth)))
        {
            // Cancellation stops the pass between items; a reconcile already started handles the
            // token itself.
            if (ct.IsCancellationRequested) return;
            var flight = FlightKey(ns, item.Node);
            // Items already being transferred in parallel are skipped; they finish on their own
            // and wake the loop.
            if (_inFlight.ContainsKey(flight)) continue;
            if (!Eligible(item, now, force)) continue;
            // Content-only changes are started and not awaited. Creates, moves and deletes are
            // awaited, so they run strictly in order within this pass.
            if (IsContentOnly(ns, item)) StartParallel(reg, item, flight, force, ct);
            else await ReconcileAsync(reg, item, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Key used both in _inFlight and by EmergencyStopAsync to find transfers of a scope.
    /// </summary>
    private static string FlightKey(LocalNamespace ns, OverlayNode n) => ns.Context.Scope + "|" + n.Key;

    /// <summary>Nur der Inhalt wurde geändert: genau ein Upload nach SharePoint ist nötig.</summary>
    private static bool IsContentOnly(LocalNamespace ns, LocalNamespace.SyncItem item)
    {
        // Works on a clone taken under the namespace lock, so the checks see one consistent state.
        var n = ns.Locked(item.Node.Clone);
        if (n.Deleted || n.IsFolder) return false;
        // A new file without a remote id is always a plain content upload.
        if (n.RemoteId == null) return true;
        // The name compare is ordinal, while Eligible compares case-insensitively. A case-only
        // rename is therefore not content-only and goes through the full reconcile.
        return string.Equals(n.Name, n.BaseName, StringComparison.Ordinal)
               && item.ParentRemoteId == n.BaseParentId
               && n.StagingFile != null; // Pfadänderung erfordert die vollständige Zusammenführung
    }

    /// <summary>Überträgt eine reine Inhaltsänderung über den Scheduler parallel zur Warteschlange; vor dem Start
    /// wird der Eintrag neu geprüft.</summary>
    private void StartParallel(Registration reg, LocalNamespace.SyncItem item, string flight, bool force, CancellationToken ct)
    {
        var ns = reg.Ns;
        // The task is placed in _inFlight before the scheduler starts, so the next loop pass and
        // EmergencyStopAsync see it immediately. Continuations run asynchronously, so SetResult
        // does not run waiters inline in the finally block.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _inFlight[flight] = done.Task;
        // The size is read under the lock and passed to the scheduler when the transfer is queued.
        var size = ns.Locked(() => item.Node.Size);
        // Runs when the scheduler actually grants the transfer. It rereads the item and returns
        // false without uploading if the item is gone, no longer eligible or no longer
        // content-only.
        async Task<bool> TryReconcileAsync(CancellationToken token)
        {
            var current = ns.PendingItem(item.Node.Key);
            if (current == null || !Eligible(current, DateTime.UtcNow, force) || !IsContentOnly(ns, current)) return false;
            await ReconcileAsync(reg, current, token).ConfigureAwait(false);
            return true;
        }

        async Task RunAsync()
        {
            try { await Scheduler.RunAsync(flight, size, TryReconcileAsync, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex) { _log.Write(new LogEntry { Category = LogCategory.Throttling, Severity = LogSeverity.Error, Operation = "Upload-Warteschlange", Result = "Fehler", ErrorText = ex.ToString() }); }
            finally { _inFlight.TryRemove(flight, out _); done.SetResult(); _wake.Release(); }
        }

        // Fire-and-forget: RunAsync catches everything itself, and completion is observed through
        // the task stored in _inFlight.
        _ = RunAsync();
    }

    /// <summary>Fällig: keine offenen Handles, Inhalt vorhanden, Ruhezeit abgelaufen, keine Sperre, Ordner vorhanden.</summary>
    private bool Eligible(LocalNamespace.SyncItem item, DateTime now, bool force)
    {
        // Checks run in order and the first blocking condition decides; Backlog reports these same
        // conditions as statuses.
        var n = item.Node;
        if (item.HasOpenHandles) return false;
        if (n.MissingContent) return false;
        // A deleted folder waits until its pending children are done, which matches the
        // deepest-first order of deletions.
        if (n.Deleted && n.IsFolder && item.HasPendingChildren) return false;
        if (n.Deleted && now < item.DeleteHoldUntilUtc) return false;
        // A scheduled retry blocks even a forced pass; force only skips the quiet period below.
        if (n.NextAttemptUtc is { } hold && hold > now) return false;
        // With Quiet at 3 s and the item quiet for 2 s, the item waits unless force is set.
        if (!force && now - item.QuietSinceUtc < Quiet) return false;
        // Applies only to files that already exist remotely and were deleted or renamed
        // (case-insensitive compare). Such items wait until PatternWindow has passed since their
        // last change.
        if (n.RemoteId != null && (n.Deleted || !string.Equals(n.Name, n.BaseName, StringComparison.OrdinalIgnoreCase))
            && !n.IsFolder && now - n.LastChangeUtc < item.PatternWindow) return false; // Beruhigungsfenster nach Umbenennen/Löschen
        // Anything except a deletion needs its parent's remote id first.
        if (!n.Deleted && item.ParentRemoteId == null) return false;
        if (item.WaitsForVacate) return false; // gleichnamige umbenannte Datei zuerst
        return true;
    }
}
