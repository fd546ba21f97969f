/*
 * Mounts one configured drive letter, either a SharePoint mapping or the user's own OneDrive, and
 * tracks it in an immutable status record. StartAsync reserves the letter, resolves the remote
 * target, acquires a shared scope lease, loads its directory cache, mounts a VirtualDrive and then
 * starts a background delta loop. That loop resyncs the scope on a timer and backs off on failure.
 * Every status change replaces the whole volatile DriveStatus through SetStatus or a
 * with-expression. DisposeAsync reverses the order: it stops the loop, then disposes the drive,
 * the lease and the cancellation source.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.FileSystem;

public sealed class DriveSession : IMountSession, IAsyncDisposable
{
    /// <summary>
    /// The mapping is always present; for OneDrive it comes from OneDriveOptions.ToMapping, so
    /// Letter, Url and ReadOnly work the same way in both modes.
    /// </summary>
    private readonly DriveMapping _mapping;
    private readonly MountServices _services;
    /// <summary>
    /// When this is non-null the session runs in OneDrive mode, and the choice of log category,
    /// event ids, messages and URL all branch on this check.
    /// </summary>
    private readonly OneDriveOptions? _oneDrive;
    /// <summary>
    /// _lease, _scope and _drive stay null until StartAsync gets far enough to set them, in that
    /// order. Members that read them use null-conditional access, and NeedsRetry treats a null
    /// _drive as "never mounted".
    /// </summary>
    private LibraryScope? _scope;
    private ScopeLease? _lease;
    private VirtualDrive? _drive;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    /// <summary>
    /// The record is only ever replaced as a whole, never mutated, so a reader of Status always
    /// sees one consistent snapshot.
    /// </summary>
    private volatile DriveStatus _status;
    /// <summary>
    /// This is set only when ResolveMyDriveAsync reports NotProvisioned, and it starts the timed
    /// retry checked in NeedsRetry.
    /// </summary>
    private DateTime? _notProvisionedUtc;

    public DriveSession(DriveMapping mapping, MountServices services)
    {
        _mapping = mapping;
        _services = services;
        // Every session starts as Pending with Kind "Zuordnung". The OneDrive constructor
        // overwrites Label, Kind and Hint after this runs.
        _status = new DriveStatus
        {
            Letter = mapping.Letter,
            Label = mapping.Label,
            Kind = "Zuordnung",
            Url = mapping.Url,
            Source = mapping.Source,
            AccessMode = mapping.AccessMode,
            State = DriveState.Pending
        };
    }

    public DriveSession(OneDriveOptions oneDrive, MountServices services) : this(oneDrive.ToMapping(), services)
    {
        _oneDrive = oneDrive;
        // The sync-client warning becomes the initial Hint. SetStatus never touches Hint, so it
        // survives state changes until UpdateHint replaces it.
        _status = _status with { Label = "OneDrive", Kind = "OneDrive", Hint = oneDrive.SyncClientWarning };
    }

    public string Letter => _mapping.Letter;
    /// <summary>
    /// The key holds the fields that define what gets mounted. Two sessions produce the same key
    /// only when all of those fields match.
    /// </summary>
    public string ConfigKey => _oneDrive is not null ? KeyFor(_oneDrive) : KeyFor(_mapping);

    public static string KeyFor(DriveMapping m) =>
        $"Zuordnung|{m.Letter}|{m.Url}|{m.DisplayName}|{m.AccessMode}";

    /// <summary>
    /// BlockedReason is part of the OneDrive key, so a block appearing, clearing or changing its
    /// text gives a different key even with identical settings.
    /// </summary>
    public static string KeyFor(OneDriveOptions o) =>
        $"OneDrive|{o.Settings.Letter}|{o.Settings.DisplayNameTemplate}|{o.Settings.AccessMode}" +
        (o.BlockedReason is not null ? "|blockiert:" + o.BlockedReason : "");

    public void UpdateHint(string? hint) => _status = _status with { Hint = hint };

    public bool IsOneDrive => _oneDrive is not null;
    public DriveStatus Status => _status;
    /// <summary>
    /// Retry is wanted in two cases. The first is an Offline state with no mounted drive, meaning
    /// the first mount hit a network or timeout error. The second is when NotProvisionedRetry has
    /// elapsed since a NotProvisioned result.
    /// </summary>
    public bool NeedsRetry =>
        (_status.State == DriveState.Offline && _drive is null) ||
        (_notProvisionedUtc is { } t && DateTime.UtcNow - t >= OneDriveOptions.NotProvisionedRetry);
    public int OpenHandles => _scope?.OpenHandles ?? 0;
    public int PendingUploads => _scope?.PendingUploads ?? 0;
    public bool WriteEnabled => _drive?.WriteEnabled ?? false;

    public async Task StartAsync()
    {
        var ct = _cts.Token;
        // OneDrive reuses the correlation id from its options, and mappings get a fresh one. Every
        // log entry, event and notice from this start carries it.
        var correlation = _oneDrive?.CorrelationId ?? Guid.NewGuid();
        var sw = Stopwatch.StartNew();
        var log = _services.Log;

        if (_oneDrive is not null)
        {
            var s = _oneDrive.Settings;
            LogOneDrive(LogSeverity.Info, "Einbinden gestartet", "Gestartet",
                $"OneDrive-Laufwerk {s.Letter}: (Anzeigename „{s.DisplayNameTemplate}“, Zugriffsmodus {(s.AccessMode == AccessMode.ReadOnly ? "NurLesen" : "LesenSchreiben")}, " +
                $"Verhalten bei OneDrive-Client: {SyncClientText(s.SyncClientMode)}) aus {(_mapping.Source.Length > 0 ? _mapping.Source : "Standard")}.",
                correlation);
            // A blocked OneDrive returns before the letter is reserved or anything remote is
            // called. BlockedIsError decides between Error with a letter-conflict event and
            // Skipped with a not-mounted event.
            if (_oneDrive.BlockedReason is { } blocked)
            {
                SetStatus(_oneDrive.BlockedIsError ? DriveState.Error : DriveState.Skipped, blocked);
                LogOneDrive(_oneDrive.BlockedIsError ? LogSeverity.Error : LogSeverity.Warning,
                    _oneDrive.BlockedIsError ? "Buchstabenkonflikt" : "Nicht einbinden", "Nicht eingebunden", blocked, correlation);
                _services.EventLog.Write(_oneDrive.BlockedIsError ? EventIds.OneDriveLetterConflict : EventIds.OneDriveNotMounted,
                    _oneDrive.BlockedIsError ? LogSeverity.Error : LogSeverity.Warning, blocked);
                // The notice is added only when FirstTime accepts a key built from the blocked
                // reason.
                if (_services.FirstTime("onedrive-blocked:" + blocked))
                    _services.Notices.Add(NoticeKind.OneDrive, $"OneDrive-Laufwerk {s.Letter}: nicht eingebunden", blocked, correlation: correlation);
                return;
            }
        }
        else
        {
            LogMount(LogSeverity.Info, "Einbinden gestartet", "Gestartet",
                $"Zuordnung aus {_mapping.Source}, Platz {_mapping.Slot}: {_mapping.Url}", correlation);
        }

        // A false result is treated as the letter already being taken in this session, and the
        // start ends in Error before any remote call.
        if (!await _services.PrepareLetterAsync(_mapping.Letter, correlation).ConfigureAwait(false))
        {
            var message = _oneDrive is not null
                ? $"Laufwerk {_mapping.Letter}: ist in dieser Sitzung bereits belegt (z. B. durch ein Netzlaufwerk, SUBST oder einen USB-Stick). Das OneDrive-Laufwerk wird nicht eingebunden."
                : $"Laufwerk {_mapping.Letter}: ist in dieser Sitzung bereits belegt (z. B. durch ein Netzlaufwerk, SUBST oder einen USB-Stick). Die Zuordnung „{_mapping.Label}“ wird nicht eingebunden.";
            SetStatus(DriveState.Error, message);
            LogMount(LogSeverity.Error, "Buchstabenkonflikt", "Nicht eingebunden", message, correlation);
            _services.EventLog.Write(_oneDrive is not null ? EventIds.OneDriveLetterConflict : EventIds.LetterConflict, LogSeverity.Error, message);
            return;
        }

        string label;
        RemoteTarget t;
        try
        {
            // Resolving is the first state inside the try, so any failure from here on reaches one
            // of the catch blocks below.
            SetStatus(DriveState.Resolving);
            if (_oneDrive is not null)
            {
                MyDrive me;
                try
                {
                    me = await _services.Remote.ResolveMyDriveAsync(ct).ConfigureAwait(false);
                }
                catch (RemoteException e) when (e.Kind == RemoteErrorKind.NotProvisioned)
                {
                    // NotProvisioned is handled here and does not reach the outer RemoteException
                    // catch. It ends as Skipped rather than Error, and the timestamp starts the
                    // NeedsRetry timer.
                    _notProvisionedUtc = DateTime.UtcNow;
                    SetStatus(DriveState.Skipped, "Ihr OneDrive ist noch nicht eingerichtet. Bitte einmal OneDrive im Browser öffnen.");
                    log.Write(new LogEntry
                    {
                        Category = LogCategory.OneDrive, Severity = LogSeverity.Warning, Operation = "Bereitstellung", Result = "Nicht bereitgestellt",
                        DriveLetter = _mapping.Letter, TargetUrl = "/me/drive", ErrorCode = e.StatusCode?.ToString(CultureInfo.InvariantCulture),
                        ErrorText = e.Message, DurationMs = sw.ElapsedMilliseconds, CorrelationId = correlation,
                        Message = $"Das OneDrive des Benutzers ist noch nicht bereitgestellt; das Laufwerk {_mapping.Letter}: wird nicht eingebunden. Nächster Versuch in {OneDriveOptions.NotProvisionedRetry.TotalMinutes:0} Minuten oder mit „Konfiguration neu laden“."
                    });
                    // The event-log entry and the notice are gated by one fixed key, and the log
                    // entry above is written on every attempt.
                    if (_services.FirstTime("onedrive-not-provisioned"))
                    {
                        _services.EventLog.Write(EventIds.OneDriveNotProvisioned, LogSeverity.Warning, "Das OneDrive des Benutzers ist noch nicht bereitgestellt; das OneDrive-Laufwerk wird nicht eingebunden.");
                        _services.Notices.Add(NoticeKind.OneDrive, "OneDrive noch nicht eingerichtet", "Ihr OneDrive ist noch nicht eingerichtet. Bitte einmal OneDrive im Browser öffnen.", correlation: correlation);
                    }
                    return;
                }
                t = me.Target;
                // The display-name template is filled from the resolved user's display name and
                // UPN.
                label = OneDriveSettings.FormatDisplayName(_oneDrive.Settings.DisplayNameTemplate, me.DisplayName, me.Upn);
                _services.Log.Write(new LogEntry
                {
                    Category = LogCategory.OneDrive, Severity = LogSeverity.Info, Operation = "Bereitstellung", Result = "OK",
                    DriveLetter = _mapping.Letter, TargetUrl = t.WebUrl, DriveId = t.DriveId, ItemId = t.RootItemId,
                    DurationMs = sw.ElapsedMilliseconds, CorrelationId = correlation,
                    Message = $"OneDrive von {me.DisplayName} ({me.Upn}) gefunden: {t.WebUrl}. Anzeigename „{label}“."
                });
            }
            else
            {
                t = await _services.Remote.ResolveAsync(_mapping.Url, ct).ConfigureAwait(false);
                log.Write(new LogEntry
                {
                    Category = LogCategory.Mount, Severity = LogSeverity.Info, Operation = "Ziel aufgelöst", Result = "OK",
                    DriveLetter = _mapping.Letter, TargetUrl = _mapping.Url, DriveId = t.DriveId, ItemId = t.RootItemId,
                    Message = $"Bibliothek „{t.DriveName}“, {t.WebUrl}", CorrelationId = correlation
                });
                // The label falls back in order: the configured DisplayName, then the resolved
                // library's DriveName, then the mapping Label.
                label = _mapping.DisplayName ?? t.DriveName ?? _mapping.Label;
            }
            // For OneDrive the status Url is switched to the resolved web URL. For mappings it
            // keeps the configured URL.
            _status = _status with { Label = label, DriveId = t.DriveId, WebUrl = t.WebUrl, Url = _oneDrive is not null ? t.WebUrl : _status.Url };
            SetStatus(DriveState.Syncing);

            // isSelf marks the OneDrive case. The lease is stored before the scope is read so that
            // DisposeAsync can release it even if a later step throws.
            _lease = _services.Scopes.Acquire(t, _mapping.Letter, label, _oneDrive is not null ? t.WebUrl : _mapping.Url,
                $"{_mapping.Letter}:", isSelf: _oneDrive is not null);
            _scope = _lease.Scope;
            // DrainForeignAsync is given 60 seconds and returns a count. Any count above zero only
            // changes the status message, and mounting continues.
            var cancelled = await _services.Uploads
                .DrainForeignAsync(_mapping.Letter, _scope.ScopeKey, TimeSpan.FromSeconds(60), correlation).ConfigureAwait(false);
            if (cancelled > 0)
                SetStatus(DriveState.Syncing, "Ausstehende Änderungen für das bisherige Ziel wurden gesichert");
            await _scope.EnsureLoadedAsync(correlation, ct).ConfigureAwait(false);

            // The share name uses "OneDrive" for OneDrive and the configured DisplayName for
            // mappings, combined with the letter and the session id.
            _drive = new VirtualDrive(_mapping.Letter, label,
                VirtualDrive.ShareNameFor(_mapping.Letter, _oneDrive is not null ? "OneDrive" : _mapping.DisplayName, _services.SessionId),
                readOnly: _mapping.ReadOnly, new SingleLibraryLayout(_scope),
                _services);
            // The notifier is wired before Mount, and it uses _drive?.Notify, so change
            // notifications that arrive early or after teardown are simply dropped.
            _lease.Notifier = changes => _drive?.Notify(changes);
            _drive.Mount();

            // Mounted is set before the loop starts, so the status shows the item count from the
            // initial load.
            SetStatus(DriveState.Mounted, ItemsText());
            log.Write(new LogEntry
            {
                Category = LogCategory.Mount, Severity = LogSeverity.Info, Operation = "Einbinden", Result = "OK",
                DriveLetter = _mapping.Letter, TargetUrl = _mapping.Url, DriveId = t.DriveId, ItemId = t.RootItemId,
                LocalPath = $"{_mapping.Letter}:\\", DurationMs = sw.ElapsedMilliseconds, CorrelationId = correlation,
                Message = $"Eingebunden als {_mapping.Letter}: „{label}“ ({_drive.UncPath}), {_scope.Tree.Count:N0} Elemente im Directory-Cache" +
                          (_scope.IsComplete ? "." : " (oberste Ebene; Ordner werden beim ersten Öffnen geladen).")
            });
            if (_oneDrive is not null)
                LogOneDrive(LogSeverity.Info, "Einbinden", "OK",
                    $"OneDrive-Laufwerk eingebunden als {_mapping.Letter}: „{label}“, Zugriffsmodus {(WriteEnabled ? "LesenSchreiben" : "NurLesen")}" +
                    (_status.Hint is not null ? $". Hinweis: {_status.Hint}" : "."), correlation);

            // The loop is started with CancellationToken.None so that Task.Run always schedules
            // it. It stops through the ct it is passed, which DisposeAsync cancels.
            _loop = Task.Run(() => DeltaLoopAsync(ct), CancellationToken.None);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            SetStatus(DriveState.Stopped);
        }
        catch (RemoteException e)
        {
            var (message, eventId) = e.Kind switch
            {
                RemoteErrorKind.AccessDenied => ($"Keine Berechtigung für „{_mapping.Url}“. Das Laufwerk {_mapping.Letter}: wird nicht eingebunden. Bitte die Berechtigung in SharePoint prüfen lassen.", EventIds.AccessDenied),
                RemoteErrorKind.NotFound => ($"Die Bibliothek bzw. der Ordner „{_mapping.Url}“ wurde nicht gefunden oder Sie haben keinen Zugriff darauf. Das Laufwerk {_mapping.Letter}: wird nicht eingebunden.", EventIds.TargetNotFound),
                RemoteErrorKind.LoginRequired => ("Anmeldung erforderlich. Bitte über das Tray-Symbol anmelden.", EventIds.InteractiveLoginRequired),
                RemoteErrorKind.Auth => ($"Anmeldung abgelehnt: {e.Message}", EventIds.AuthenticationFailed),
                _ => ($"Das Laufwerk {_mapping.Letter}: konnte nicht eingebunden werden: {e.Message}", EventIds.MountFailed)
            };
            // Only Network and Timeout errors give Offline. Because _drive is still null, that
            // makes NeedsRetry true, and every other kind ends in Error.
            SetStatus(e.Kind is RemoteErrorKind.Network or RemoteErrorKind.Timeout ? DriveState.Offline : DriveState.Error, message);
            log.Write(new LogEntry
            {
                Category = LogCategory.Mount, Severity = LogSeverity.Error, Operation = "Einbinden", Result = "Nicht eingebunden",
                DriveLetter = _mapping.Letter, TargetUrl = _mapping.Url, Message = message,
                ErrorCode = e.StatusCode?.ToString() ?? e.Kind.ToString(), ErrorText = e.Message,
                DurationMs = sw.ElapsedMilliseconds, CorrelationId = correlation
            });
            // LoginRequired is logged but kept out of the event log.
            if (e.Kind != RemoteErrorKind.LoginRequired)
                _services.EventLog.Write(eventId, LogSeverity.Error, message);
        }
        catch (Exception e)
        {
            // A raw HttpRequestException is treated like a network error, so it also ends as
            // Offline and becomes retryable.
            var offline = e is HttpRequestException;
            var message = $"Das Laufwerk {_mapping.Letter}: konnte nicht eingebunden werden: {e.Message}";
            SetStatus(offline ? DriveState.Offline : DriveState.Error, message);
            log.Write(new LogEntry
            {
                Category = LogCategory.Mount, Severity = LogSeverity.Error, Operation = "Einbinden", Result = "Fehler",
                DriveLetter = _mapping.Letter, TargetUrl = _mapping.Url, Message = message, ErrorCode = e.GetType().Name,
                ErrorText = e.Message, DurationMs = sw.ElapsedMilliseconds, CorrelationId = correlation
            });
            _services.EventLog.Write(EventIds.MountFailed, LogSeverity.Error, message);
        }
    }

    private async Task DeltaLoopAsync(CancellationToken ct)
    {
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            // With no failures the loop waits the profile interval. After n failures it waits
            // min(300, 15·2^min(n,5)) seconds, which gives 30, 60, 120, 240, then a cap of 300.
            var wait = failures == 0 ? _services.Profile.DriveDeltaInterval
                                     : TimeSpan.FromSeconds(Math.Min(300, 15 * Math.Pow(2, Math.Min(failures, 5))));
            try
            {
                // The wait comes before the sync because StartAsync has just loaded the scope, so
                // the first delta runs one interval after mounting.
                await Task.Delay(wait, ct).ConfigureAwait(false);
                // _scope is non-null here because the loop is only started after the scope has
                // been assigned. The throttle passed is half the delta interval.
                await _scope!.SyncAsync(null, notify: true, ct, throttleInterval: _services.Profile.DriveDeltaInterval / 2).ConfigureAwait(false);
                // The recovery entry is written only after at least one failure, and success
                // resets the backoff and restores Mounted.
                if (failures > 0)
                    _services.Log.Write(new LogEntry { Category = LogCategory.Connection, Severity = LogSeverity.Info, Operation = "Verbindung", Result = "Wiederhergestellt", DriveLetter = _mapping.Letter, DriveId = _scope.Target.DriveId });
                failures = 0;
                SetStatus(DriveState.Mounted, ItemsText());
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                failures++;
                // Only the first failure in a row logs and switches to Offline; later failures
                // just lengthen the wait. A LoginRequired error is logged under Authentication
                // with its own status text.
                if (failures == 1)
                {
                    var auth = e is RemoteException { Kind: RemoteErrorKind.LoginRequired };
                    _services.Log.Write(new LogEntry
                    {
                        Category = auth ? LogCategory.Authentication : LogCategory.Connection, Severity = LogSeverity.Warning, Operation = "Abgleich", Result = "Keine Verbindung",
                        DriveLetter = _mapping.Letter, DriveId = _scope?.Target.DriveId, ErrorText = e.Message,
                        Message = "Abgleich mit SharePoint nicht möglich; das Laufwerk zeigt den zuletzt bekannten Stand."
                    });
                    SetStatus(DriveState.Offline, auth ? "Anmeldung erforderlich, zeigt den zuletzt bekannten Stand" : "Zeigt den zuletzt bekannten Stand");
                }
            }
        }
    }

    /// <summary>
    /// A count of exactly 1 uses the singular form. Larger counts use N0 grouping in the current
    /// culture, and the suffix shows while the tree is incomplete.
    /// </summary>
    private string ItemsText() =>
        (_scope!.Tree.Count == 1 ? "1 Element" : $"{_scope.Tree.Count:N0} Elemente")
        + (_scope.IsComplete ? "" : " (Verzeichnis wird im Hintergrund geladen)");

    private static string SyncClientText(SyncClientMode mode) => mode switch
    {
        SyncClientMode.DoNotMount => "Nicht einbinden",
        SyncClientMode.Ignore => "Ignorieren",
        _ => "Warnen"
    };

    /// <summary>
    /// Before a target is resolved WebUrl is null, so early OneDrive entries log "/me/drive" as
    /// their target.
    /// </summary>
    private void LogOneDrive(LogSeverity severity, string operation, string result, string message, Guid correlation) =>
        _services.Log.Write(new LogEntry
        {
            Category = LogCategory.OneDrive, Severity = severity, Operation = operation, Result = result,
            Message = message, DriveLetter = _mapping.Letter, TargetUrl = _status.WebUrl ?? "/me/drive", CorrelationId = correlation
        });

    /// <summary>
    /// The default message is an empty string, so SetStatus(state) with no message clears the
    /// previous message. The counts, versioning flag and last sync time are refreshed from the
    /// scope when one exists.
    /// </summary>
    private void SetStatus(DriveState state, string? message = "")
    {
        _status = _status with
        {
            State = state, Message = message,
            ItemCount = _scope?.Tree.Count ?? 0,
            VersioningEnabled = _scope?.VersioningEnabled ?? _status.VersioningEnabled,
            LastSyncUtc = _scope?.LastSyncUtc
        };
    }

    private void LogMount(LogSeverity severity, string operation, string result, string message, Guid correlation) =>
        _services.Log.Write(new LogEntry
        {
            Category = LogCategory.Mount, Severity = severity, Operation = operation, Result = result,
            Message = message, DriveLetter = _mapping.Letter, TargetUrl = _mapping.Url, CorrelationId = correlation
        });

    /// <summary>
    /// Teardown runs in reverse order: cancel, wait briefly for the loop, dispose the drive,
    /// release the lease, mark Stopped, then dispose the token source last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
        {
            // The loop gets up to five seconds. A timeout or a fault from the loop is swallowed so
            // that teardown always continues.
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (Exception) { }
        }
        if (_drive is not null)
        {
            _drive.Dispose();
            // The unmount entry notes pending uploads when the scope still has any, and otherwise
            // its message is null.
            _services.Log.Write(new LogEntry { Category = LogCategory.Mount, Severity = LogSeverity.Info, Operation = "Aushängen", Result = "OK",
                DriveLetter = _mapping.Letter, TargetUrl = _mapping.Url, DriveId = _scope?.Target.DriveId, LocalPath = $"{_mapping.Letter}:\\",
                Message = _scope is { PendingUploads: > 0 } ? $"{_scope.PendingUploads} Änderung(en) werden weiter hochgeladen." : null });
        }
        _lease?.Dispose();
        SetStatus(DriveState.Stopped);
        _cts.Dispose();
    }
}
