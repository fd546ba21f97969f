/*
 * Mounts a collection of folders at a drive letter and keeps the folder list in step with an
 * ICollectionSource. StartAsync checks the letter and runs a first RefreshAsync to fill the
 * CollectionLayout. It then mounts a VirtualDrive over that layout and starts LoopAsync in the
 * background. Each refresh asks the source for a plan, holds back unremembered new entries and
 * diffs the plan against the current folders. Folders that are no longer reported are marked,
 * deferred or removed under a two-run rule and a plausibility brake. Refreshes and manual removals
 * are serialized by _refreshGate, and RequestRefreshAsync collapses concurrent requests into a
 * single follow-up run.
 */
using System.Diagnostics;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Eine am Laufwerksbuchstaben eingebundene Sammlung von Ordnern. Das OneDrive-Laufwerk und
/// die Ordner einer Team-Website sind Varianten davon: Die Ordnerliste kommt aus einer
/// <see cref="ICollectionSource"/>, alles andere — Laufwerk, Ordner, Öffnen, Schreiben, Löschen,
/// Umbenennen — geht über dasselbe <see cref="VirtualDrive"/> und dieselben <see cref="LibraryScope"/>.
/// </summary>
public class CollectionSession : IMountSession, IAsyncDisposable
{
    /// <summary>
    /// LoopAsync sleeps this long between passes, so deferred removals, due refreshes and pending
    /// renames are noticed within about ten seconds.
    /// </summary>
    private static readonly TimeSpan RemovalCheckInterval = TimeSpan.FromSeconds(10);

    private readonly string _letter;
    private readonly string _displayName;
    private readonly AccessMode _accessMode;
    private readonly string? _configKey; // eigener Konfigurationsschlüssel dieser Sitzung (mehrere Sitzungen des Typs möglich)
    /// <summary>
    /// When set, StartAsync puts the session into Error with this text and returns before the
    /// letter is touched or anything is mounted.
    /// </summary>
    private readonly string? _blockedReason;
    /// <summary>
    /// Passed to every CollectionFolder this session creates.
    /// </summary>
    private readonly string _folderIdPrefix;
    /// <summary>
    /// Passed to every CollectionSubFolder this session creates.
    /// </summary>
    private readonly string _subIdPrefix;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Has a single permit and is held for the whole of RefreshAsync and RemoveMarkedNowAsync, so
    /// two layout replacements never interleave.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    private readonly CollectionLayout _layout;
    private VirtualDrive? _drive;
    private Task? _loop;
    /// <summary>
    /// Always replaced as a whole record by SetStatus and never mutated in place. The Status
    /// property can therefore be read from other threads while the loop writes it.
    /// </summary>
    private volatile DriveStatus _status;
    /// <summary>
    /// Stamped after every PlanAsync call that returns, including incomplete runs. MinValue means
    /// no query has returned yet, and SetStatus reports that as a null LastSyncUtc.
    /// </summary>
    private DateTime _lastRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Set through SettingsChanged. While true, a folder missing from one complete run becomes a
    /// removal candidate straight away instead of after two. It is cleared only at the end of a
    /// complete run.
    /// </summary>
    private bool _settingsChanged;
    /// <summary>
    /// Counts consecutive unsuccessful RunRefreshAsync results and is reset on success. Schedule
    /// feeds it into RefreshTiming.NextDelay.
    /// </summary>
    private int _failures;
    /// <summary>
    /// The refresh task started last by RequestRefreshAsync; guarded by _runSync.
    /// </summary>
    private Task<RefreshOutcome>? _running;
    /// <summary>
    /// The single queued run that starts once _running finishes. Every request made during a run
    /// shares this task.
    /// </summary>
    private Task<RefreshOutcome>? _followUp;
    /// <summary>
    /// Withheld count that was last processed, so the info entry is written only when the count
    /// changes. Starting at -1 guarantees that the first run always records a count.
    /// </summary>
    private int _withheldReported = -1;
    private DateTime _lastSuccessUtc = DateTime.MinValue;
    /// <summary>
    /// MaxValue means no interval refresh is due. Schedule sets it after every run and when the
    /// loop starts.
    /// </summary>
    private DateTime _nextDueUtc = DateTime.MaxValue;
    /// <summary>
    /// Time of the last accepted manual request, used to rate-limit RequestRefreshAsync.
    /// </summary>
    private DateTime _lastManualUtc = DateTime.MinValue;
    private readonly SemaphoreSlim _wake = new(0);
    /// <summary>
    /// Guards _running, _followUp and _lastManualUtc.
    /// </summary>
    private readonly object _runSync = new();

    /// <summary>
    /// Only derived types can construct this class; they supply the source, the texts and the id
    /// prefixes.
    /// </summary>
    protected CollectionSession(ICollectionSource source, string letter, string displayName, AccessMode accessMode,
        MountServices services, string? configKey, string? blockedReason, string rootId,
        string folderIdPrefix, string subIdPrefix)
    {
        Source = source;
        Services = services;
        _letter = letter;
        _displayName = displayName;
        _accessMode = accessMode;
        _configKey = configKey;
        _blockedReason = blockedReason;
        _folderIdPrefix = folderIdPrefix;
        _subIdPrefix = subIdPrefix;
        // The layout is created empty here and filled by the first RefreshAsync during StartAsync.
        _layout = new CollectionLayout(rootId)
        {
            ProtectedRootText = source.Texts.ProtectedRootText,
            ProtectedSubText = source.Texts.ProtectedSubText
        };
        // The session starts as Pending; StartAsync moves it on to Resolving, Mounted, Offline,
        // Error or Stopped.
        _status = new DriveStatus
        {
            Letter = letter,
            Label = displayName,
            Kind = source.Texts.Kind,
            Url = source.Texts.StatusUrl,
            Source = source.SettingsSource,
            AccessMode = accessMode,
            State = DriveState.Pending
        };
    }

    protected ICollectionSource Source { get; }
    protected MountServices Services { get; }
    protected CancellationToken Token => _cts.Token;
    protected VirtualDrive? Drive => _drive;

    /// <inheritdoc/>
    public string Letter => _letter;

    /// <inheritdoc/>
    public string? ConfigKey => _configKey;

    /// <inheritdoc/>
    public DriveStatus Status => _status;

    /// <inheritdoc/>
    public bool NeedsRetry => _status.State == DriveState.Offline && _drive is null;

    /// <inheritdoc/>
    public int OpenHandles => _layout.Folders.Sum(f => f.OpenHandles);

    /// <inheritdoc/>
    public int PendingUploads => _layout.Folders.Sum(f => f.PendingUploads);

    /// <inheritdoc/>
    public bool WriteEnabled => _drive?.WriteEnabled ?? false;

    /// <inheritdoc/>
    public CollectionLayout Layout => _layout;

    /// <summary>
    /// Zurückhaltung neuer Einträge. Leer, wo die Quelle keine Auswahl hat.
    /// </summary>
    public CollectionEntryFilter? Entries { get; init; }

    /// <summary>
    /// Does nothing when no filter is set. When the filter gives no withheld reason, it records
    /// every shown and kept key as known, if MayRemember allows it. Otherwise it takes out of
    /// plan.Shown every entry that is neither in the current layout nor already remembered, and
    /// lists it in plan.Withheld with the reason.
    /// </summary>
    private void ApplyEntryFilter(CollectionPlan plan, IReadOnlyDictionary<string, CollectionFolder> existing, Guid corr)
    {
        var filter = Entries;
        if (filter is null)
        {
            return;
        }
        // A null reason means nothing is being held back in this run.
        var held = filter.WithheldReason();
        if (held is null)
        {
            if (filter.MayRemember())
            {
                // Kept keys are remembered as well, so they do not count as new later when
                // withholding becomes active.
                filter.Store.Remember(filter.Identity,
                    plan.Shown.Select(p => p.Key).Concat(plan.KeepKeys));
            }
            return;
        }
        // Materialized with ToList because plan.Shown is modified in the loop below. Folders
        // already present in the layout are never withheld, even if the store has forgotten them.
        var fresh = plan.Shown.Where(p => !existing.ContainsKey(p.Key)
                                          && !filter.Store.Contains(filter.Identity, p.Key)).ToList();
        foreach (var p in fresh)
        {
            plan.Shown.Remove(p);
            plan.Withheld[p.Key] = held;
        }
        // Example: three withheld entries are logged once; a later run with three again writes
        // nothing. A run with zero stores 0 without logging.
        if (plan.Withheld.Count == _withheldReported)
        {
            return;
        }
        _withheldReported = plan.Withheld.Count;
        if (plan.Withheld.Count > 0)
        {
            Log(LogSeverity.Info, Source.Texts.RefreshOperation, "Zurückgehalten",
                $"{plan.Withheld.Count} neue Einträge nicht eingebunden: {held}", corr);
        }
    }

    /// <inheritdoc/>
    public async Task StartAsync()
    {
        // One token covers the whole start. A cancellation from DisposeAsync during the first
        // refresh ends in the Stopped state instead of an error.
        var ct = _cts.Token;
        var corr = Guid.NewGuid();
        var sw = Stopwatch.StartNew();
        Log(LogSeverity.Info, Source.Texts.StartedOperation, "Gestartet",
            $"Laufwerk {_letter}: „{_displayName}“, {Source.SettingsText}, Zugriffsmodus {(_accessMode == AccessMode.ReadOnly ? "NurLesen" : "LesenSchreiben")}.", corr);

        // A letter conflict found up front is reported both to the log and to the event log.
        if (_blockedReason is not null)
        {
            SetStatus(DriveState.Error, _blockedReason);
            Log(LogSeverity.Error, "Buchstabenkonflikt", "Nicht eingebunden", _blockedReason, corr);
            Services.EventLog.Write(Source.Texts.LetterConflictEventId, LogSeverity.Error, _blockedReason);
            return;
        }

        // A false result means the letter is already in use in this session, so no drive is
        // created.
        if (!await Services.PrepareLetterAsync(_letter, corr).ConfigureAwait(false))
        {
            var message = $"Laufwerk {_letter}: ist in dieser Sitzung bereits belegt (z. B. durch ein Netzlaufwerk, SUBST oder einen USB-Stick). Das {Source.Texts.DriveNoun} wird nicht eingebunden.";
            SetStatus(DriveState.Error, message);
            Log(LogSeverity.Error, "Buchstabenkonflikt", "Nicht eingebunden", message, corr);
            Services.EventLog.Write(Source.Texts.LetterConflictEventId, LogSeverity.Error, message);
            return;
        }

        try
        {
            // The first refresh runs before the drive exists. Because _drive is still null,
            // RefreshAsync sends no tree notifications and leaves the state at Resolving.
            SetStatus(DriveState.Resolving, "");
            // The returned outcome is not checked here. An empty or incomplete answer still leads
            // to mounting, and only an exception stops it.
            await RefreshAsync(corr, ct).ConfigureAwait(false);

            // Write access of the drive follows the configured access mode alone.
            _drive = new VirtualDrive(_letter, _displayName, VirtualDrive.ShareNameFor(_letter, _displayName, Services.SessionId),
                _accessMode == AccessMode.ReadOnly, _layout, Services);
            _drive.Mount();
            SetStatus(DriveState.Mounted, FoldersText());
            Services.Log.Write(new LogEntry
            {
                Category = LogCategory.Mount,
                Severity = LogSeverity.Info,
                Operation = "Einbinden",
                Result = "OK",
                DriveLetter = _letter,
                LocalPath = _letter + ":\\",
                DurationMs = sw.ElapsedMilliseconds,
                CorrelationId = corr,
                Message = $"{Source.Texts.DriveNoun} eingebunden als {_letter}: „{_displayName}“ ({_drive.UncPath}) mit {_layout.Folders.Count} {Source.Texts.FolderNounDative}."
            });

            // The loop is started only after a successful mount, on the thread pool, so StartAsync
            // returns without waiting for it.
            _loop = Task.Run(() => LoopAsync(ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            SetStatus(DriveState.Stopped, "");
        }
        catch (Exception ex)
        {
            // A missing sign-in gets its own message and, further down, no event log entry.
            var needsSignIn = ex is RemoteException { Kind: RemoteErrorKind.LoginRequired };
            // Network errors, throttling and server errors leave the session Offline. With _drive
            // still null, that makes NeedsRetry true; every other error ends in Error.
            var restartHint = ex is HttpRequestException or RemoteException { Kind: RemoteErrorKind.Throttled or RemoteErrorKind.ServerError };
            var message = needsSignIn
                ? "Anmeldung erforderlich. Bitte über das Tray-Symbol anmelden."
                : ex is RemoteException { Kind: RemoteErrorKind.AccessDenied } ? Source.Texts.AccessDeniedText
                : $"Das {Source.Texts.DriveNoun} {_letter}: konnte nicht eingebunden werden: {ex.Message}";
            // Only this catch block assigns Offline while _drive is null.
            SetStatus(restartHint ? DriveState.Offline : DriveState.Error, message);
            Log(LogSeverity.Error, "Einbinden", "Nicht eingebunden", message, corr, ex.Message);
            if (!needsSignIn)
            {
                Services.EventLog.Write(Source.Texts.FailedEventId, LogSeverity.Error, message);
            }
        }
    }

    /// <summary>
    /// Gleicht die Ordnerliste mit der Quelle ab und übernimmt das Ergebnis in das Layout.
    /// </summary>
    public async Task<RefreshOutcome> RefreshAsync(Guid corr, CancellationToken ct)
    {
        // The whole body runs under the gate, and the finally block releases it on every exit,
        // including the early return for an empty answer.
        await Steps.WaitAsync(_refreshGate, ct).ConfigureAwait(false);
        try
        {
            var sw = Stopwatch.StartNew();
            // A case-insensitive snapshot keyed by folder key. Entries are removed as they are
            // matched, so whatever is left after steps 1 and 2 was not matched in this run.
            var existing = _layout.Folders.ToDictionary(f => f.Key, StringComparer.OrdinalIgnoreCase);
            var planStep = Steps.Start();
            var plan = await Source.PlanAsync(existing, corr, ct).ConfigureAwait(false);
            Steps.End(Step.RefreshQuery, ref planStep);
            // Withheld entries leave plan.Shown before the diff, so they are neither added nor
            // counted as missing.
            ApplyEntryFilter(plan, existing, corr);
            _lastRefreshUtc = DateTime.UtcNow;
            var applyStep = Steps.Start();
            var result = new CollectionApplyResult();
            var policy = Services.MappingRefresh;

            // Eine leere Antwort, während noch Ordner angezeigt werden, gilt als Fehlschlag.
            if (plan.Shown.Count == 0 && plan.KeepKeys.Count == 0 && existing.Values.Any(f => !f.RemovalPending))
            {
                // The layout stays untouched and Success is false. If every shown folder is
                // already RemovalPending, an empty answer is applied normally instead.
                Steps.End(Step.RefreshDiff, ref applyStep);
                Log(LogSeverity.Warning, Source.Texts.RefreshOperation, "Leere Antwort",
                    "Die Quelle lieferte keinen einzigen Eintrag. Das gilt als fehlgeschlagener Durchlauf; es wird nichts entfernt.", corr);
                return new RefreshOutcome { Success = false, Error = "leere Antwort der Quelle", DurationMs = sw.ElapsedMilliseconds };
            }

            // A non-empty KeepKeys means some targets could not be queried. The run is then
            // incomplete: unmatched folders are kept and not counted as missing, and Success is
            // false.
            var complete = plan.KeepKeys.Count == 0;
            // Keys that no longer exist in the snapshot are dropped by OfType. The folders that
            // remain go straight into the new list.
            var kept = plan.KeepKeys.Select(k => existing.GetValueOrDefault(k)).OfType<CollectionFolder>().ToList();
            // Names held by kept folders; a newly shown folder may not take one of them.
            var keptNames = kept.Select(k => k.FolderName).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var names = Source.AssignNames(plan.Shown);
            var folders = new List<CollectionFolder>(kept);
            var renamed = new List<string>();
            var renameDeferred = new List<string>();
            var marked = new List<string>();

            // 1) Gemeldete Ordner, je mit seinen Unterordnern.
            foreach (var planned in plan.Shown)
            {
                var name = names[planned.Key];
                if (keptNames.Contains(name))
                {
                    // Example: a kept folder "Projekte" and a shown entry also named "Projekte"
                    // produce "Projekte (" + CollisionSuffix + ")" for the shown entry.
                    name = $"{name} ({Source.CollisionSuffix(planned)})";
                }
                var hasLibrary = planned.Target is not null;
                existing.TryGetValue(planned.Key, out var previous);

                CollectionFolder folder;
                // Unveränderte, noch gültige Ordner werden weiterverwendet.
                if (previous is not null && string.Equals(previous.FolderName, name, StringComparison.Ordinal)
                    && previous.HasLibrary == hasLibrary
                    && (!hasLibrary || previous.Target is null || (previous.Target.DriveId == planned.Target!.DriveId && previous.Target.RootItemId == planned.Target!.RootItemId)))
                {
                    // Reusing the same object keeps its open handles and loaded scopes. Name,
                    // library presence and, where both are known, drive and root item all match.
                    folder = previous;
                    // A folder that is reported again loses any earlier removal mark.
                    folder.RemovalPending = false;
                    folder.MissingRuns = 0;
                    // Removing the key keeps step 3 from treating this folder as missing.
                    existing.Remove(planned.Key);
                }
                // Umbenennung bei offenen Dateien zurückstellen (im Hintergrund nachholen).
                else if (previous is not null && !string.Equals(previous.FolderName, name, StringComparison.Ordinal) && previous.OpenHandles > 0)
                {
                    // Renaming a folder that has open files is deferred. The old folder stays
                    // under its old name with RenamePending set, and this run does not update its
                    // target, sub-folders or tags. LoopAsync asks for a refresh once its handles
                    // reach zero, and that run then creates the renamed folder.
                    previous.MissingRuns = 0;
                    previous.RenamePending = true;
                    existing.Remove(planned.Key);
                    renameDeferred.Add($"{previous.FolderName} › {name}");
                    folders.Add(previous);
                    result.Folders[planned.Key] = previous;
                    continue;
                }
                else
                {
                    // A new object is built for a new key, for a rename without open files, or
                    // when the library presence or the target changed. A replaced folder stays in
                    // existing, so step 3 then releases it.
                    folder = new CollectionFolder(planned.Key, planned.Title, name, DateTime.UtcNow,
                        LoadFolderAsync, hasLibrary, _folderIdPrefix);
                    // Recorded as "old › new". The notifications below take the new name after the
                    // arrow, and the removal log uses the old name to skip it.
                    if (previous is not null && !string.Equals(previous.FolderName, name, StringComparison.Ordinal))
                    {
                        renamed.Add($"{previous.FolderName} › {name}");
                    }
                    else
                    {
                        // This also covers a folder rebuilt under the same name because its target
                        // changed. Its old object then shows up in Removed, and the removal log
                        // filters out names that appear in Added.
                        result.Added.Add(name);
                    }
                }

                if (hasLibrary)
                {
                    folder.Target = planned.Target!;
                }
                // These properties are overwritten on every run, for reused and new folders alike.
                folder.ReadOnlyReason = planned.ReadOnlyReason;
                folder.Origin = planned.Origin;
                folder.Tag = planned.Tag;
                // For a new folder, isNew suppresses the sub-folder notifications, because the
                // folder itself is announced as added.
                UpdateSubFolders(folder, planned, result, isNew: !ReferenceEquals(folder, previous));
                folders.Add(folder);
                result.Folders[planned.Key] = folder;
            }

            // 2) Vorgemerkte Ordner behalten.
            foreach (var k in kept)
            {
                // Kept folders are already in the list from its construction; here they only leave
                // the snapshot and enter the result map.
                existing.Remove(k.Key);
                result.Folders[k.Key] = k;
            }

            // 3) Alles, was in diesem Durchlauf nicht mehr gemeldet wurde.
            var shownKeys = plan.Shown.Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var candidates = new List<CollectionFolder>();
            foreach (var item in existing.Values)
            {
                // An unmatched object whose key was shown has been replaced by a new one above. It
                // is removed and released at once, whatever its open handles.
                if (shownKeys.Contains(item.Key))
                {
                    result.Removed.Add(item.FolderName);
                    item.ReleaseAll();
                }
                else if (item.RemovalPending)
                {
                    folders.Add(item);
                }
                else if (!complete)
                {
                    folders.Add(item);
                }
                else
                {
                    // MissingRuns counts complete runs in a row without the folder. Example: the
                    // first miss gives 1 (< 2), so the folder is only marked. The second miss
                    // gives 2 and makes it a candidate. After SettingsChanged the threshold is 1.
                    // With AutoRemove off, a folder is only ever marked.
                    item.MissingRuns++;
                    if (item.MissingRuns < (_settingsChanged ? 1 : 2) || !policy.AutoRemove)
                    {
                        // The ??= keeps the time of the first marking across later runs.
                        item.RemovalMarkedUtc ??= DateTime.UtcNow;
                        marked.Add(item.FolderName);
                        folders.Add(item);
                    }
                    else
                    {
                        candidates.Add(item);
                    }
                }
            }

            // Plausibilitätsbremse: Sollen auf einmal mehr als die Hälfte der Ordner entfallen, wird nichts entfernt.
            var total = Math.Max(1, _layout.Folders.Count);
            var blocked = new List<string>();
            if (candidates.Count >= 3 && candidates.Count * 2 > total)
            {
                blocked.AddRange(candidates.Select(c => c.FolderName));
                // Blocked folders stay with their raised MissingRuns, so they become candidates
                // again in the next complete run.
                folders.AddRange(candidates);
                var message = $"Laufwerk {_letter}: {candidates.Count} von {total} Ordnern wären entfernt worden. Zum Schutz wurde nichts entfernt (Plausibilitätsbremse). Vorgemerkte Ordner lassen sich über das Infobereichsmenü bewusst entfernen.";
                Log(LogSeverity.Warning, "Plausibilitätsbremse", "Nichts entfernt", message, corr);
                Services.Notices.Add(NoticeKind.TargetChange, "LorvaLin.Drive – Entfernen verhindert", message, null, null);
                Services.Operations.Write(OperationsEvent.MappingRemovalBlocked, LogSeverity.Warning,
                    $"Laufwerk {_letter}: Plausibilitätsbremse, {candidates.Count} von {total} Einträgen wären entfernt worden.", candidates.Count);
                Telemetry.MappingRefresh.Blocked(candidates.Count);
            }
            else
            {
                foreach (var item in candidates)
                {
                    // Offene Dateien oder ausstehende Uploads verzögern nur das Entfernen.
                    if (item.OpenHandles > 0 || item.PendingUploads > 0 || PendingForTarget(item) > 0)
                    {
                        // RemovalPending hands the folder to RemoveClosedFolders, which takes it
                        // out once nothing is open or pending.
                        result.Deferred.Add(item.FolderName);
                        item.RemovalPending = true;
                        folders.Add(item);
                    }
                    else
                    {
                        result.Removed.Add(item.FolderName);
                        item.ReleaseAll();
                    }
                }
            }
            // A settings change keeps its lowered threshold until a complete run has applied it.
            if (complete)
            {
                _settingsChanged = false;
            }
            Steps.End(Step.RefreshDiff, ref applyStep);

            var publishStep = Steps.Start();
            // The new list is published in one step. The drive notifications and the status that
            // follow all read this replaced layout.
            _layout.Replace(folders);
            if (_drive is not null)
            {
                // Entries with a backslash are sub-folder paths; UpdateSubFolders already
                // announced those.
                _drive.Notify(result.Removed.Where(n => !n.Contains('\\'))
                    .Select(n => new TreeChange(TreeChangeKind.Removed, @"\" + n, true)));
                // The new name is cut out after the arrow. Example: "A › B" yields IndexOf('›') +
                // 2, which gives "B".
                _drive.Notify(result.Added.Concat(renamed.Select(r => r[(r.IndexOf('›') + 2)..]))
                    .Select(n => new TreeChange(TreeChangeKind.Added, @"\" + n, true)));
            }
            Source.Report(plan, result, sw.ElapsedMilliseconds, corr);
            // Added folders are logged only when the drive is mounted; during the start refresh
            // the mount message reports the folder count instead.
            if (result.Added.Count > 0 && _drive is not null)
            {
                Log(LogSeverity.Info, "Ordner hinzugekommen", "OK", $"Neue Ordner: {string.Join(", ", result.Added)}.", corr);
            }
            if (renamed.Count > 0)
            {
                Log(LogSeverity.Info, "Ordner umbenannt", "OK", $"Umbenannt: {string.Join(", ", renamed)}.", corr);
            }
            if (renameDeferred.Count > 0)
            {
                Log(LogSeverity.Info, "Umbenennen zurückgestellt", "Wartet", $"Im bisherigen Ordner ist eine Datei geöffnet; umbenannt wird nach dem Schließen: {string.Join(", ", renameDeferred)}.", corr);
            }
            // The logged and returned removals leave out sub-folder paths, the old names of
            // renamed folders, and names that came back as new objects in this run.
            var removed = result.Removed
                .Where(n => !n.Contains('\\') && !renamed.Any(r => r.StartsWith(n + " ›", StringComparison.Ordinal))
                            && !result.Added.Contains(n, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (removed.Count > 0)
            {
                Log(LogSeverity.Info, "Ordner entfernt", "OK",
                    $"Ordner entfernt ({Source.Texts.RemovedReasons}): {string.Join(", ", removed)}.", corr);
                Services.Operations.Write(OperationsEvent.MappingRemoved, LogSeverity.Info,
                    $"Laufwerk {_letter}: {removed.Count} Einträge entfernt (zweimal in Folge nicht mehr gemeldet, nichts ausstehend).", removed.Count);
            }
            if (marked.Count > 0)
            {
                Log(LogSeverity.Info, "Entfernung vorgemerkt", "Vorgemerkt",
                    $"Nicht mehr gemeldet; entfernt wird erst, wenn sie auch beim nächsten erfolgreichen Durchlauf fehlen{(policy.AutoRemove ? "" : " (automatisches Entfernen per Richtlinie aus)")}: {string.Join(", ", marked)}.", corr);
            }
            if (result.Deferred.Count > 0)
            {
                Log(LogSeverity.Info, "Entfernen zurückgestellt", "Wartet",
                    $"Ordner entfällt, aber es sind noch Dateien geöffnet bzw. Änderungen nicht hochgeladen; er verschwindet danach: {string.Join(", ", result.Deferred)}.", corr);
            }
            // Before mounting, the state is left as it is and only the message and the folder
            // lists are refreshed.
            SetStatus(_drive is not null ? DriveState.Mounted : _status.State, FoldersText());
            Steps.End(Step.RefreshApply, ref publishStep);

            // The result is applied even when the run is incomplete; Success reports only whether
            // the answer was complete.
            return new RefreshOutcome
            {
                Success = complete,
                Error = complete ? null : "Antwort unvollständig (einzelne Ziele nicht erreichbar)",
                Added = result.Added.ToList(),
                Renamed = renamed,
                RenameDeferred = renameDeferred,
                Marked = marked,
                Removed = removed,
                Deferred = result.Deferred.Where(n => !n.Contains('\\')).ToList(),
                BlockedByBrake = blocked,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Sums the queued uploads for the folder's own drive id and for each sub-folder with a target.
    /// A folder without a resolved target counts only its sub-folders.
    /// </summary>
    private int PendingForTarget(CollectionFolder folder)
    {
        var driveIds = new List<string>();
        if (folder.Target is { } target)
        {
            driveIds.Add(target.DriveId);
        }
        driveIds.AddRange(folder.SubFolders.Where(s => s.Target is not null).Select(s => s.Target!.DriveId));
        return driveIds.Sum(d => Services.Uploads.PendingForDrive(d));
    }

    /// <summary>
    /// Lets derived types lower the removal threshold for the next complete run.
    /// </summary>
    protected void SettingsChanged() => _settingsChanged = true;

    /// <summary>
    /// Stößt einen Abgleich der Ordnerliste an. Manuelle Anstöße sind zeitlich begrenzt;
    /// ein Anstoß während eines laufenden Abgleichs folgt im Anschluss.
    /// </summary>
    public Task<RefreshOutcome> RequestRefreshAsync(string reason, bool manual)
    {
        // The rate limit, the check of the running task and the creation of the follow-up all
        // happen under a single lock, so two callers cannot both start a run.
        lock (_runSync)
        {
            if (manual)
            {
                // A rejected manual request returns a Skipped outcome at once; nothing runs and
                // the timestamp is not moved.
                if (DateTime.UtcNow - _lastManualUtc < MappingRefreshSettings.ManualMinimum)
                {
                    return Task.FromResult(new RefreshOutcome { Success = false, Skipped = $"Laufwerk {_letter}: höchstens eine manuelle Aktualisierung je 30 Sekunden." });
                }
                // Only accepted manual requests reset the rate-limit clock.
                _lastManualUtc = DateTime.UtcNow;
            }
            var running = _running;
            // With no run in progress, a new run starts directly and becomes _running.
            if (running is null or { IsCompleted: true })
            {
                return _running = RunRefreshAsync(reason, _cts.Token);
            }
            // Ein Ruf während des Abgleichs läuft im Anschluss noch einmal, statt verloren zu gehen.
            return _followUp ??= running.ContinueWith(_ =>
            {
                // Example: three requests during a run all receive the same follow-up task, which
                // runs once with the reason of the first of them. Manual requests in that group
                // still had to pass the rate limit.
                lock (_runSync)
                {
                    // Cleared under the lock before the new run is stored, so a request arriving
                    // afterwards chains onto the new run instead of onto a finished follow-up.
                    _followUp = null;
                    return _running = RunRefreshAsync(reason, _cts.Token);
                }
            }, TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Wraps RefreshAsync with failure counting, operations events, telemetry and rescheduling.
    /// Apart from shutdown, exceptions never escape; they become an unsuccessful outcome.
    /// </summary>
    private async Task<RefreshOutcome> RunRefreshAsync(string reason, CancellationToken ct)
    {
        var corr = Guid.NewGuid();
        // Set only for throttling, and passed to Schedule as a lower bound for the next attempt.
        TimeSpan? retryAfter = null;
        RefreshOutcome outcome;
        try
        {
            outcome = await RefreshAsync(corr, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // During shutdown the run is neither counted as a failure nor rescheduled.
            return new RefreshOutcome { Success = false, Skipped = "Laufwerk wird beendet." };
        }
        catch (Exception ex)
        {
            if (ex is RemoteException { Kind: RemoteErrorKind.Throttled })
            {
                // Drosselung: frühestens nach einer Minute erneut versuchen.
                retryAfter = TimeSpan.FromMinutes(1);
            }
            Log(LogSeverity.Warning, Source.Texts.RefreshOperation, "Fehler", Source.Texts.RefreshFailedText + " Es wurde nichts entfernt.", corr, ex.Message);
            // A failed run leaves the layout as it was, because RefreshAsync applies nothing
            // before its query returns.
            outcome = new RefreshOutcome { Success = false, Error = ex.Message };
        }

        Telemetry.MappingRefresh.Completed(outcome.Success, outcome.DurationMs,
            outcome.Added.Count + outcome.Renamed.Count, outcome.Removed.Count, outcome.Marked.Count);
        if (outcome.Success)
        {
            _failures = 0;
            _lastSuccessUtc = DateTime.UtcNow;
        }
        else
        {
            // Empty and incomplete answers count as failures too, which raises the backoff in
            // Schedule.
            _failures++;
            Services.Operations.Write(OperationsEvent.MappingRefreshFailed, LogSeverity.Warning,
                $"Laufwerk {_letter} ({reason}): {Agentless(outcome.Error)}; nichts entfernt, Fehlversuch {_failures}.");
        }
        // An operations event is written only for successful runs that changed or marked
        // something.
        if (outcome.Success && outcome.Added.Count + outcome.Renamed.Count + outcome.Removed.Count + outcome.Marked.Count > 0)
        {
            Services.Operations.Write(OperationsEvent.MappingRefreshCompleted, LogSeverity.Info,
                $"Laufwerk {_letter} ({reason}): {outcome.Added.Count} neu, {outcome.Renamed.Count} umbenannt, {outcome.Removed.Count} entfernt, {outcome.Marked.Count} vorgemerkt, {outcome.Deferred.Count} zurückgestellt.",
                outcome.Added.Count + outcome.Removed.Count);
        }
        // Every finished run sets the next due time, using the current failure count and any
        // throttle delay.
        Schedule(sessionStart: false, retryAfter: retryAfter);
        return outcome;
    }

    /// <summary>
    /// Ersetzt Adressen in einer Fehlermeldung, bevor sie ins Betriebsereignis geht.
    /// </summary>
    private static string Agentless(string? error) => error is null
        ? "Fehler"
        : System.Text.RegularExpressions.Regex.Replace(error, @"https?://\S+", "<URL>");

    // ---- Planung des nächsten Abgleichs ----

    /// <summary>Zeitpunkt des letzten erfolgreichen Abgleichs.</summary>
    public DateTime LastSuccessUtc => _lastSuccessUtc;

    /// <summary>Legt den Zeitpunkt des nächsten Abgleichs fest, je nach Intervall und Fehlerlage.</summary>
    private void Schedule(bool sessionStart, TimeSpan? retryAfter = null)
    {
        // An interval of zero or less passes 0 to NextDelay; otherwise the source's explicit
        // minutes take precedence over the configured interval.
        var interval = Services.MappingRefresh.IntervalMinutes;
        var delay = RefreshTiming.NextDelay(interval <= 0 ? 0 : Source.ExplicitRefreshMinutes ?? interval,
            _failures, sessionStart, Random, retryAfter);
        // A null delay leaves no interval refresh due.
        _nextDueUtc = delay is { } d ? DateTime.UtcNow + d : DateTime.MaxValue;
    }

    /// <summary>Liefert den Zufall der Planung.</summary>
    public Func<double> Random { get; set; } = System.Random.Shared.NextDouble;

    /// <inheritdoc/>
    public async Task<IReadOnlyList<string>> RemoveMarkedNowAsync(Guid corr)
    {
        // Takes the same gate as RefreshAsync, so a manual removal cannot overlap a diff.
        await Steps.WaitAsync(_refreshGate, _cts.Token).ConfigureAwait(false);
        try
        {
            var all = _layout.Folders;
            // Only marked folders are taken: those that are missing but not yet deferred and have
            // no open files, local uploads or queued uploads. Marked folders that are still in use
            // stay.
            var due = all.Where(f =>
                f.MissingRuns > 0 && !f.RemovalPending && f.OpenHandles == 0 && f.PendingUploads == 0 && PendingForTarget(f) == 0).ToList();
            if (due.Count == 0)
            {
                return Array.Empty<string>();
            }
            // The layout is replaced before the folders are released, so the published list never
            // holds released folders.
            _layout.Replace(all.Except(due));
            foreach (var d in due)
            {
                d.ReleaseAll();
            }
            // Top-level removals are announced to the drive only if it is mounted.
            _drive?.Notify(due.Select(f => new TreeChange(TreeChangeKind.Removed, @"\" + f.FolderName, true)));
            var removed = due.Select(f => f.FolderName).ToList();
            Log(LogSeverity.Info, "Ordner entfernt", "Manuell", "Vorgemerkte Ordner auf Wunsch des Benutzers sofort entfernt: " + string.Join(", ", removed) + ".", corr);
            Services.Operations.Write(OperationsEvent.MappingRemoved, LogSeverity.Info,
                $"Laufwerk {_letter}: {removed.Count} vorgemerkte Einträge manuell entfernt.", removed.Count);
            SetStatus(_status.State, FoldersText());
            return removed;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Merges the planned sub-folders into a folder. Matching sub-folders are reused, new ones are
    /// created with a lazy loader, and kept keys survive. Sub-folders that disappear are deferred
    /// while their scope is in use and removed otherwise.
    /// </summary>
    private void UpdateSubFolders(CollectionFolder folder, PlannedFolder plan, CollectionApplyResult result, bool isNew)
    {
        // Without sub-folder data from the source, the current sub-folders stay unchanged.
        if (plan.SubFolders is null)
        {
            return;
        }
        // Sub-folder keys are compared ordinally, unlike the case-insensitive keys of top-level
        // folders.
        var existingSubs = folder.SubFolders.ToDictionary(s => s.Key, StringComparer.Ordinal);
        var subs = new List<CollectionSubFolder>();
        foreach (var sp in plan.SubFolders)
        {
            if (existingSubs.TryGetValue(sp.Key, out var es)
                && string.Equals(es.FolderName, sp.FolderName, StringComparison.Ordinal)
                && es.Target?.DriveId == sp.Target.DriveId
                && (es.Target is null || es.Target.RootItemId == sp.Target.RootItemId))
            {
                es.RemovalPending = false; // wieder sichtbar
                es.Tag = sp.Tag;
                subs.Add(es);
                existingSubs.Remove(sp.Key);
                continue;
            }
            // The drive path of the sub-folder, such as "\Projekte\Archiv"; its scope's change
            // notifications are placed under this path.
            var prefix = @"\" + folder.FolderName + @"\" + sp.FolderName;
            // The scope is loaded through the delegate later, not here.
            subs.Add(new CollectionSubFolder(sp.Key, sp.Title, sp.FolderName, sp.Target, DateTime.UtcNow,
                sub => LoadSubFolderAsync(folder, sub, prefix), _subIdPrefix)
            {
                Tag = sp.Tag
            });
        }
        // Sub-folders the source could not check this run are kept as they are.
        foreach (var k in plan.KeepSubKeys)
        {
            if (existingSubs.Remove(k, out var it))
            {
                subs.Add(it);
            }
        }
        foreach (var old in existingSubs.Values)
        {
            // A sub-folder whose scope has open handles or pending uploads stays visible as
            // RemovalPending, unless a sub-folder of the same name takes its place. It is listed
            // in Deferred only the first time.
            var scope = old.LoadedScope;
            if (scope is not null && (scope.OpenHandles > 0 || scope.PendingUploads > 0))
            {
                if (!subs.Any(n => string.Equals(n.FolderName, old.FolderName, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!old.RemovalPending)
                    {
                        result.Deferred.Add($"{folder.FolderName}\\{old.FolderName}");
                    }
                    old.RemovalPending = true;
                    subs.Add(old); // bis zum Schließen/Hochladen sichtbar
                    continue;
                }
            }
            // Every other leftover sub-folder is released; the notification is sent only for a
            // reused parent.
            result.Removed.Add($"{folder.FolderName}\\{old.FolderName}");
            old.Release();
            if (!isNew)
            {
                _drive?.Notify([new TreeChange(TreeChangeKind.Removed, @"\" + folder.FolderName + @"\" + old.FolderName, true)]);
            }
        }
        // Names are taken before the replacement, so only sub-folders that are really new are
        // announced as added.
        var before = folder.SubFolders.Select(c => c.FolderName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        folder.ReplaceSubFolders(subs);
        if (!isNew)
        {
            _drive?.Notify(subs.Where(n => !before.Contains(n.FolderName))
                .Select(n => new TreeChange(TreeChangeKind.Added, @"\" + folder.FolderName + @"\" + n.FolderName, true)));
        }
    }

    // Beide Spielarten teilen die Mechanik: Ziel auflösen (ohne Abfrage, wenn schon
    // bekannt), Umfang laden und bei einem nicht mehr bestehenden Ziel neu auflösen.

    private async Task<ScopeLease> LoadFolderAsync(CollectionFolder folder)
    {
        // A known target counts as cached and skips the query; otherwise the source resolves it,
        // and the flag it returns is used.
        var ct = _cts.Token;
        var corr = Guid.NewGuid();
        var sw = Stopwatch.StartNew();
        var (target, cached) = folder.Target is { } known
            ? (known, true)
            : await Source.ResolveAsync(folder, null, false, ct).ConfigureAwait(false);
        // The resolved target is stored on the folder, so later loads skip the query.
        folder.Target = target;
        var prefix = @"\" + folder.FolderName;
        // The callback is used only after a NotFound on a cached target. It asks the source with
        // fresh: true and stores the new target on the folder.
        var lease = await LoadScopeAsync(target, folder.Title, prefix, corr, ct, async () =>
        {
            var (fresh, _) = await Source.ResolveAsync(folder, null, fresh: true, ct).ConfigureAwait(false);
            folder.Target = fresh;
            return fresh;
        }, cached).ConfigureAwait(false);
        Source.Loaded(folder, null, lease.Scope, cached, sw.ElapsedMilliseconds, corr);
        return lease;
    }

    /// <summary>
    /// Works like LoadFolderAsync for a sub-folder; the label joins both titles, as in "Team ›
    /// Archiv".
    /// </summary>
    private async Task<ScopeLease> LoadSubFolderAsync(CollectionFolder folder, CollectionSubFolder sub, string prefix)
    {
        var ct = _cts.Token;
        var corr = Guid.NewGuid();
        var sw = Stopwatch.StartNew();
        var (target, cached) = sub.Target is { } known
            ? (known, true)
            : await Source.ResolveAsync(folder, sub, false, ct).ConfigureAwait(false);
        sub.Target = target;
        var lease = await LoadScopeAsync(target, folder.Title + " › " + sub.Title, prefix, corr, ct, async () =>
        {
            var (fresh, _) = await Source.ResolveAsync(folder, sub, fresh: true, ct).ConfigureAwait(false);
            sub.Target = fresh;
            return fresh;
        }, cached).ConfigureAwait(false);
        Source.Loaded(folder, sub, lease.Scope, cached, sw.ElapsedMilliseconds, corr);
        return lease;
    }

    /// <summary>
    /// Öffnet einen Umfang. Meldet ein zwischengespeichertes Ziel, dass es nicht mehr besteht,
    /// wird es neu aufgelöst und der Umfang einmal nachgeladen.
    /// </summary>
    private async Task<ScopeLease> LoadScopeAsync(RemoteTarget target, string label, string prefix,
        Guid corr, CancellationToken ct, Func<Task<RemoteTarget>> reresolve, bool cached)
    {
        // Acquire a lease and load it. A NotFound on a cached target triggers one re-resolve and
        // one more load. A NotFound on a freshly resolved target, or any second failure, is passed
        // on. Each failed lease is disposed, and the caller owns the returned lease.
        var lease = Acquire(target, label, prefix);
        try
        {
            await lease.Scope.EnsureLoadedAsync(corr, ct).ConfigureAwait(false);
        }
        catch (RemoteException ex) when (cached && ex.Kind == RemoteErrorKind.NotFound)
        {
            lease.Dispose();
            var fresh = await reresolve().ConfigureAwait(false);
            lease = Acquire(fresh, label, prefix);
            try
            {
                await lease.Scope.EnsureLoadedAsync(corr, ct).ConfigureAwait(false);
            }
            catch
            {
                lease.Dispose();
                throw;
            }
        }
        catch
        {
            lease.Dispose();
            throw;
        }
        return lease;
    }

    private ScopeLease Acquire(RemoteTarget target, string label, string prefix)
    {
        // The scope key combines letter and path, for example "X:\Projekte".
        var lease = Services.Scopes.Acquire(target, _letter, label, target.WebUrl, $"{_letter}:{prefix}");
        // _drive is read whenever changes arrive, so changes arriving while no drive is mounted go
        // nowhere.
        lease.Notifier = changes => _drive?.Notify(changes, prefix);
        return lease;
    }

    // ---- Hintergrundabgleich der offenen Zustände + periodische Auflistung ----

    private async Task LoopAsync(CancellationToken ct)
    {
        // Starting at now delays the first delta sync by one full interval after mounting.
        var lastDelta = DateTime.UtcNow;
        // The first due time is computed with the session-start flag.
        Schedule(sessionStart: true);
        // The start refresh counts as the first success, even if its answer was incomplete.
        _lastSuccessUtc = _lastRefreshUtc;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(RemovalCheckInterval, ct).ConfigureAwait(false);
                // Runs first on each pass, so deferred folders are gone before a refresh reads the
                // layout.
                RemoveClosedFolders();
                // A deferred rename is retried as soon as the old folder has no open files, even
                // if no interval refresh is due.
                var renameDue = _layout.Folders.Any(f => f.RenamePending && f.OpenHandles == 0);
                if (renameDue || DateTime.UtcNow >= _nextDueUtc)
                {
                    // Awaiting the refresh keeps the loop from starting another pass while one is
                    // running.
                    await RequestRefreshAsync(renameDue ? "Umbenennung nachholen" : "Intervall", manual: false).ConfigureAwait(false);
                }

                var interval = Services.Profile.TeamsDeltaInterval;
                // Delta syncs run at most once per configured interval, even though the loop wakes
                // every ten seconds.
                if (DateTime.UtcNow - lastDelta < interval)
                {
                    continue;
                }
                lastDelta = DateTime.UtcNow;
                var offline = false;
                foreach (var folder in _layout.Folders)
                {
                    foreach (var scope in folder.LoadedScopes)
                    {
                        try
                        {
                            // Only scopes that are already loaded are synced.
                            await scope.SyncAsync(null, notify: true, ct,
                                throttleInterval: interval / 2).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // A single failing scope marks the whole drive Offline for this pass;
                            // the other scopes are still synced.
                            offline = true;
                            Services.Log.Write(new LogEntry
                            {
                                Category = LogCategory.Connection,
                                Severity = LogSeverity.Debug,
                                Operation = "Delta-Abgleich",
                                Result = "Fehler",
                                DriveLetter = _letter,
                                DriveId = scope.Target.DriveId,
                                ErrorText = ex.Message
                            });
                        }
                    }
                }
                // Offline keeps the last known content visible. The next pass without errors
                // returns the state to Mounted.
                SetStatus(offline ? DriveState.Offline : DriveState.Mounted,
                    offline ? "Zeigt den zuletzt bekannten Stand" : FoldersText());
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Ends the loop only on the session's own cancellation.
                break;
            }
        }
    }

    /// <summary>Entfernt zurückgestellte Ordner, sobald sie geschlossen und hochgeladen sind.</summary>
    public void RemoveClosedFolders()
    {
        // Called by LoopAsync on every pass and also usable from outside. It takes out deferred
        // top-level folders and deferred sub-folders once nothing is open or left to upload.
        var all = _layout.Folders;
        // Unlike RefreshAsync and RemoveMarkedNowAsync, this check does not look at queued uploads
        // per drive.
        var closed = all.Where(f => f.RemovalPending && f.OpenHandles == 0 && f.PendingUploads == 0).ToList();

        // Auch zurückgestellte Unterordner (geschlossen, hochgeladen) einsammeln.
        var removedSubs = new List<string>();
        // Sub-folders are checked only inside folders that stay, because ReleaseAll on a removed
        // folder covers its sub-folders.
        foreach (var folder in all.Except(closed))
        {
            var closedSubs = folder.SubFolders.Where(s =>
                s.RemovalPending && (s.LoadedScope?.OpenHandles ?? 0) == 0 && (s.LoadedScope?.PendingUploads ?? 0) == 0).ToList();
            if (closedSubs.Count != 0)
            {
                // The sub-folder list is replaced before its entries are released.
                folder.ReplaceSubFolders(folder.SubFolders.Except(closedSubs));
                foreach (var sub in closedSubs)
                {
                    sub.Release();
                    removedSubs.Add($"{folder.FolderName}\\{sub.FolderName}");
                }
            }
        }
        if (closed.Count == 0 && removedSubs.Count == 0)
        {
            return;
        }
        if (closed.Count > 0)
        {
            // The layout is replaced before ReleaseAll, as in the other removal paths.
            _layout.Replace(all.Except(closed));
        }
        foreach (var k in closed)
        {
            k.ReleaseAll();
        }
        // A single batch announces removed folders and removed sub-folder paths alike.
        _drive?.Notify(closed.Select(f => new TreeChange(TreeChangeKind.Removed, @"\" + f.FolderName, true))
            .Concat(removedSubs.Select(p => new TreeChange(TreeChangeKind.Removed, @"\" + p, true))));
        Log(LogSeverity.Info, "Ordner entfernt", "OK",
            $"Zurückgestellte Ordner nach dem Schließen der letzten Datei entfernt: {string.Join(", ", closed.Select(f => f.FolderName).Concat(removedSubs))}.", null);
        SetStatus(_status.State, FoldersText());
    }

    /// <summary>
    /// Shuts down in order: cancel the token, wait for the loop, dispose the drive, release all
    /// folders, then report Stopped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
        {
            try
            {
                // A loop that does not end within five seconds, or ends with an exception, does
                // not stop disposal.
                await _loop.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
        if (_drive is not null)
        {
            _drive.Dispose();
            Services.Log.Write(new LogEntry
            {
                Category = LogCategory.Mount,
                Severity = LogSeverity.Info,
                Operation = "Aushängen",
                Result = "OK",
                DriveLetter = _letter,
                LocalPath = _letter + ":\\",
                Message = $"{Source.Texts.DriveNoun} ausgehängt."
            });
        }
        foreach (var folder in _layout.Folders)
        {
            folder.ReleaseAll();
        }
        SetStatus(DriveState.Stopped, "");
        _cts.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Folders waiting for removal are left out of the status text.
    /// </summary>
    private string FoldersText() => Source.FoldersText(_layout.Folders.Where(f => !f.RemovalPending).ToList());

    /// <summary>
    /// Builds a new status record from the current layout and lets the source decorate it. Folders
    /// lists every folder, while MarkedForRemoval lists only those missing and not yet deferred.
    /// </summary>
    protected void SetStatus(DriveState state, string message)
    {
        var folders = _layout.Folders;
        // VersioningEnabled becomes false as soon as any loaded scope reports false; otherwise the
        // previous value is kept.
        _status = Source.Decorate(_status with
        {
            State = state,
            Message = message,
            ItemCount = folders.Count,
            Folders = folders.Select(f => f.FolderName).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList(),
            MarkedForRemoval = folders.Where(f => f.MissingRuns > 0 && !f.RemovalPending)
                .Select(f => f.FolderName).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList(),
            LastSyncUtc = _lastRefreshUtc == DateTime.MinValue ? null : _lastRefreshUtc,
            VersioningEnabled = folders.SelectMany(f => f.LoadedScopes).Any(static s => s.VersioningEnabled == false)
                ? false
                : _status.VersioningEnabled,
            Source = Source.SettingsSource
        });
    }

    /// <summary>
    /// Writes a log entry under the source's category for this drive letter; the correlation id may
    /// be null, as in RemoveClosedFolders.
    /// </summary>
    protected void Log(LogSeverity severity, string operation, string result, string message, Guid? corr, string? error = null)
    {
        Services.Log.Write(new LogEntry
        {
            Category = Source.Texts.Category,
            Severity = severity,
            Operation = operation,
            Result = result,
            Message = message,
            DriveLetter = _letter,
            CorrelationId = corr,
            ErrorText = error
        });
    }
}
