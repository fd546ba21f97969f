/*
 * Starts or re-applies the agent configuration and brings the mounted drives into line with it.
 * The start is serialized by a lock. It reloads the configuration and prepares the per-user data
 * folder, the activity log, the write lock and the storage. It then stops at the first missing
 * precondition: the embedded key, the driver or the connection settings. Next it rebuilds the
 * token, transfer, remote, cache and upload services only when their inputs changed. Finally it
 * builds the list of desired drives, filters it by the license, stops obsolete sessions (except
 * those with open files), starts the new ones and pushes the current settings into the sessions
 * that were already running.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.FileSystem.Persistence;
using LorvaLin.Drive.FileSystem.Write;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Logging;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.SharePoint;

namespace LorvaLin.Drive.Agent;

/// <summary>
/// Der Agent: bindet die Laufwerke ein und reagiert auf Konfigurationsänderungen.
/// </summary>
internal sealed partial class AgentHost : IDisposable
{
    public async Task StartAsync(string reason)
    {
        // Only one start runs at a time; the finally block releases the lock on every path,
        // including the early returns after Fail.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // The correlation id ties together every log entry and notice of this single start
            // pass.
            var corr = Guid.NewGuid();
            _state = AgentState.Starting; _message = "Startet …";
            // Eine zurückgestellte Umstellung setzt erst der Abgleich der Laufwerke unten wieder.
            var reported = _deferredSwitch;
            _deferredSwitch = false;
            _config = _loader.Load();
            InvalidateLicense();
            _warnings = _config.Warnings;
            var machine = _config.Machine;
            _paths = new UserPaths(EffectiveCacheRoot(machine), machine.BackupRoot, UserPaths.CurrentSid());
            // EnsureUserDirectory reports failure through its return value and puts the reason in
            // error; without the folder nothing below can create its databases, so the start ends
            // here.
            var creation = EnsureUserDirectory(_paths.UserRoot, out var error);
            if (!creation)
            {
                Fail($"Der Datenordner {_paths.UserRoot} kann nicht angelegt werden: {error}. Bitte die Einstellung „Cache-Stammverzeichnis“ prüfen.", EventIds.ConfigurationError);
                return;
            }
            // The activity log is created only on the first successful pass and lives for the
            // agent's lifetime; the startup entries and the previous-run check are therefore
            // written once, not on every configuration reload.
            if (_log == null)
            {
                _log = new SqliteActivityLog(_paths.LogDatabase, machine.LogRetentionDays, machine.LogMaxMB, _eventLog) { DebugEnabled = machine.DebugLogging };
                _log.Write(new LogEntry { Category = LogCategory.AgentLifecycle, Severity = LogSeverity.Info, Operation = "Agent gestartet", Result = "OK", CorrelationId = corr, Message = $"LorvaLin.Drive {ProductInfo.Version}, Sitzung {_sessionId}, PID {Environment.ProcessId}." });
                _eventLog.Write(EventIds.AgentStarted, LogSeverity.Info, $"LorvaLin.Drive-Agent {ProductInfo.Version} gestartet.");
                if (_devConfigPath != null)
                {
                    _log.Write(new LogEntry { Category = LogCategory.Configuration, Severity = LogSeverity.Warning, Operation = "Entwicklungsstart", Result = "Eigene Konfiguration", CorrelationId = corr, Message = $"Entwicklungsstart mit --config {_devConfigPath}: config.json aus %ProgramData% und die Benutzerkonfiguration werden nicht gelesen." });
                }
                CheckPreviousRun(corr);
            }
            else
            {
                // On later passes only the retention limits and the debug flag follow the new
                // machine settings.
                _log.UpdateRetention(machine.LogRetentionDays, machine.LogMaxMB);
                _log.DebugEnabled = machine.DebugLogging;
            }
            ReportCacheRoot(corr);

            // Schreibrecht: wird es später frei, schaltet der Agent in den Schreibmodus um.
            if (_writeLock == null)
            {
                // The write lock is created once; its Acquired handler switches to write mode on
                // the thread pool, so whatever raises the event is not blocked by the switch and
                // its returned task is discarded.
                _writeLock = UserWriteLock.ForCurrentUser();
                _writeLock.Acquired += () => _ = Task.Run(SwitchToWriteModeAsync);
                ReportWriteLock(corr);
            }

            // Speicherort einmalig vorbereiten; die Profilmarkierungen prüft nur, wer das Schreibrecht hält.
            if (_layout is null)
            {
                // Storage preparation runs only while _layout is still null; whether the profile
                // may be written and whether the profile markers are checked depend on owning the
                // write lock at that moment.
                PrepareStorage(machine, _writeLock.IsOwner, corr);
                if (_writeLock.IsOwner) CheckProfileMarkers(corr);
            }
            var layout = _layout;
            // Activity tracker and tray supervisor are created once; later passes only update the
            // tray visibility.
            _activity ??= new ActivityTracker(_log);
            _tray ??= new TraySupervisor(_log, _eventLog, _sessionId);
            _tray.Enabled = machine.ShowTray;

            // Start-Zusammenfassung: alles Wichtige steht im Verlauf, nichts endet im Nichts.
            _log.Write(new LogEntry
            {
                Category = LogCategory.Configuration, Severity = LogSeverity.Info,
                Operation = "Konfiguration geladen", Result = "OK", CorrelationId = corr,
                Message = $"Anlass: {reason}. {_config.Drives.Count} Zuordnung(en) ({string.Join(", ", _config.Drives.Select(d => $"{d.Letter}: aus {d.Source}"))}). "
                    + (_config.SiteSearch.Enabled ? $"Website-Suche {_config.SiteSearch.Letter}:. " : "")
                    + (_config.Lists.Count > 0 ? $"{_config.Lists.Count} SharePoint-Liste(n) ({string.Join(", ", _config.Lists.Select(l => $"{l.Letter}: aus {l.Source}"))}). " : "")
                    + $"Cache: {_paths.UserRoot}, Kontingent {machine.CacheQuotaMB} MB, Haltedauer {machine.ReadCacheRetentionDays} Tage. "
                    + $"Herkunft: {string.Join(", ", machine.Sources.Where(s => s.Value != "Standard").Select(s => $"{s.Key}={s.Value}"))}.",
            });
            // Each configuration warning gets its own log entry under the same correlation id as
            // the summary above.
            foreach (var warning in _config.Warnings)
            {
                _log.Warn(LogCategory.Configuration, "Konfiguration prüfen", warning, corr);
            }
            // Without an embedded runtime key neither mounting nor driver installation can work,
            // so the start ends before any driver query.
            if (!CbfsRuntimeKey.IsEmbedded)
            {
                Fail("Kein Runtime-Schlüssel einkompiliert. Dieser Build ist ohne CBFS-Lizenzschlüssel erstellt worden und kann keine Laufwerke einbinden und den Treiber nicht installieren. Entwickler: tools\\New-CbfsKeyFile.ps1 ausführen und neu bauen.", 1100, corr);
                return;
            }
            // DriverStatus returns -1 when the key is rejected and 0 when the driver is missing;
            // any other value lets the start continue.
            var driverState = DriverStatus();
            if (driverState == -1)
            {
                Fail("CBFS hat den einkompilierten Lizenzschlüssel abgewiesen. Laufwerke können nicht eingebunden werden. Bitte den Hersteller von LorvaLin.Drive informieren.", 1100, corr);
                return;
            }
            if (driverState == 0)
            {
                Fail("Der Dateisystemtreiber ist nicht installiert. Bitte LorvaLin.Drive mit install.cmd installieren und den Rechner neu starten.", EventIds.DriverMissing, corr);
                return;
            }
            // Connection settings are incomplete: the agent reports the state, starts watching for
            // the connection to be configured and returns without mounting, keeping any stored
            // user settings for later.
            if (!ConnectionRules.IsComplete(machine))
            {
                // Nicht hart beenden: die Laufwerke erscheinen von selbst, sobald die Verbindung
                // eingerichtet ist (IT einmalig per GPO/Intune). Gespeicherte Einstellungen
                // (Laufwerke, Kontingent) sind ausdrücklich möglich — sie greifen direkt.
                Fail("Verbindung fehlt – bitte Ihre IT informieren. Client-ID und Tenant-ID der App-Registrierung richtet der Administrator einmalig für diesen Computer ein (Gruppenrichtlinie „Anmeldung: App-Registrierung“, Intune, Installation mit CLIENTID und TENANTID oder Konfigurations-App als Administrator). Gespeicherte Benutzereinstellungen werden wirksam, sobald die Verbindung eingerichtet ist.", EventIds.ConfigurationError, corr);
                WatchConnection();
                return;
            }
            var teamsSettings = _config.Teams;
            var oneDriveSettings = _config.OneDrive;
            // Collects the share names of every drive this configuration can produce, including
            // Teams, OneDrive, site search and lists, and passes them to the Explorer cleanup for
            // this session so that entries left by earlier runs can be removed.
            var shareNames = _config.Drives.Select(d => VirtualDrive.ShareNameFor(d.Letter, d.DisplayName, _sessionId)).ToList();
            if (teamsSettings.Enabled)
            {
                shareNames.Add(VirtualDrive.ShareNameFor(teamsSettings.Letter, teamsSettings.DisplayName, _sessionId));
            }
            if (oneDriveSettings.Enabled)
            {
                shareNames.Add(VirtualDrive.ShareNameFor(oneDriveSettings.Letter, "OneDrive", _sessionId));
            }
            var siteSettings = _config.SiteSearch;
            if (siteSettings.Enabled)
            {
                shareNames.Add(VirtualDrive.ShareNameFor(siteSettings.Letter, siteSettings.DisplayName, _sessionId));
            }
            shareNames.AddRange(_config.Lists.Select(l => VirtualDrive.ShareNameFor(l.Letter, l.Label, _sessionId)));
            var removedShares = ExplorerIntegration.RemoveStaleExplorerEntries(_sessionId, shareNames);
            if (removedShares.Count > 0)
            {
                _log.Info(LogCategory.Mount, "Explorer-Reste entfernt", $"Verwaiste Laufwerkseinträge aus früheren Läufen entfernt: {string.Join(", ", removedShares)}.", corr);
            }
            // Nothing is configured at all: every running session is stopped and the agent reports
            // Running with a warning, without touching sign-in or the network.
            if (_config.Drives.Count == 0 && !teamsSettings.Enabled && !oneDriveSettings.Enabled && !siteSettings.Enabled && _config.Lists.Count == 0)
            {
                // Ohne Laufwerke: kein Anmeldefenster, kein Netzwerk — nur der Start-Eintrag im Verlauf.
                await StopSessionsCoreAsync(_ => true).ConfigureAwait(false);
                _state = AgentState.Running; _message = "Keine Laufwerke zugeordnet.";
                _log.Warn(LogCategory.Configuration, "Keine Zuordnungen", "Für diesen Benutzer ist kein Laufwerk zugeordnet, Teams-Automatik, OneDrive-Laufwerk, Website-Suche und SharePoint-Listen sind aus (Richtlinie Benutzerkonfiguration › LorvaLin.Drive).", corr);
                _eventLog.Write(EventIds.NoDrivesConfigured, LogSeverity.Warning, "Für diesen Benutzer ist kein Laufwerk zugeordnet.");
                return;
            }

            // Anmeldemethode/Client/Tenant wechseln → Sitzungen und Konto verwerfen (neu anmelden beim Hinsehen)
            if (_tokens is null || _tokens.TenantKey != machine.TenantId || _tokens.ClientKey != machine.ClientId
                || _profile != machine.ResourceProfile || _tokens.Method != machine.LoginMethod)
            {
                // Tenant, client, resource profile or login method changed: sessions, upload
                // queue, remote service and cache are torn down in that order before new ones are
                // built on the new token provider; _cache is set to null so that it is recreated
                // below with the new remote service.
                await StopSessionsCoreAsync(_ => true).ConfigureAwait(false);
                if (_uploads is not null) { await _uploads.DisposeAsync().ConfigureAwait(false); _uploads = null; }
                _remote?.Dispose(); _cache?.Dispose(); _cache = null;
                _tokens = new MsalTokenProvider(machine.ClientId, machine.TenantId, null, machine.LoginMethod);
                // The fallback handler logs which sign-in method was used when the Windows
                // integration was not available.
                _tokens.Fallback += f => _log.Info(LogCategory.Authentication, "Anmeldung: Rückfallstufe verwendet", $"Windows-Integration nicht verfügbar ({f.Reason}); {f.UsedMethod} wurde verwendet ({f.Detail}).", corr);
                if (_tokens.TestBrokerError)
                {
                    _log.Warn(LogCategory.Authentication, "Testschalter aktiv", "LORVALIN_TEST_BROKER_ERROR=1: Jeder Aufruf über den WAM-Broker scheitert mit unknown_broker_error (nur für Tests).", corr);
                }
                _profile = machine.ResourceProfile;
                _transfer?.Dispose();
                // The transfer engine is rebuilt together with the token provider, so changed
                // transfer values only take effect along with such a reset.
                _transfer = CreateTransfer(machine, corr);
                _running = WithTransferValues(_running ?? machine, machine);
                // The remote service takes its request parallelism from the resource profile, for
                // example a profile value of 4 allows four concurrent requests.
                _remote = new GraphDriveService(_tokens, OnThrottle, ResourceProfileValues.For(machine.ResourceProfile).MaxConcurrentRequests, _transfer);
            }
            else
            {
                // Transfer-Einstellungen sind beim Start der Engine fest; Änderung → Hinweis
                if (TransferKey(machine) != _transferKey)
                {
                    // Storing the new key after the notice means the same change is reported once,
                    // not on every reload.
                    _log.Info(LogCategory.Upload, "Übertragung", "Geänderte Einstellungen zur Übertragung (Parallelität, Blockgröße, Bandbreite) wirken nach dem nächsten Start des Agents (Abmelden und Anmelden).", corr);
                    _transferKey = TransferKey(machine);
                }
            }
            ReportPendingRestart(corr);

            // Lese-Cache
            CacheDbContext.Initialize(layout.CacheDatabase);
            // The cache is only created when it is missing, either on the first pass or after the
            // reset above; the limits are applied on every pass so quota and retention changes
            // take effect without a new cache.
            _cache ??= new ReadCache(layout.ReadCacheDirectory, layout.CacheDatabase, _remote, _activity, machine.CacheQuotaMB, machine.ReadCacheRetentionDays) { Transfers = _activity };
            _cache.UpdateLimits(machine.CacheQuotaMB, machine.ReadCacheRetentionDays);
            // Converts megabytes to bytes, for example 8 MB gives 8 × 1024 × 1024 = 8 388 608
            // bytes.
            _cache.StreamingThresholdBytes = machine.StreamingThresholdMB * 1024L * 1024;
            StartPerformance(machine);

            if (!await TrySilentLoginAsync(corr).ConfigureAwait(false))
            {
                return; // Zustand ist gesetzt (Anmeldung gefragt/offline); beim Hinsehen probieren wir es erneut
            }

            _state = AgentState.Running; _message = "Laufwerke werden eingebunden …";
            // Upload queue and mount services are rebuilt only when no services exist yet or the
            // remote service or cache object was replaced; otherwise the existing queue keeps
            // running and only the settings below are updated.
            var layoutChanged = _services is null || _services.Remote != _remote || _services.Cache != _cache;
            if (layoutChanged)
            {
                // Disposing the old queue before creating the new one keeps two queues from
                // working on the same journal at the same time.
                if (_uploads is not null) await _uploads.DisposeAsync().ConfigureAwait(false);
                // Read-only when another process holds the write lock, or when the profile is not
                // writable and the storage runs in legacy mode; in that case eviction and journal
                // writes are switched off too.
                _readOnly = _writeLock?.IsOwner == false || (_storage?.ProfileWritable == false && layout.Mode == StorageMode.Legacy);
                _cache.EvictionEnabled = !_readOnly;
                _uploads = new UploadQueue(_remote, _cache, new JournalStore(layout.JournalDatabase, _staging) { ReadOnly = _readOnly }, _activity, _eventLog, _notices, layout.HostUnsentDirectory, () => _paths.BackupDirectory, ConflictUserName)
                { Transfers = _activity, Scheduler = _transfer!.Scheduler, Operations = Ops };
                _services = new MountServices
                {
                    Remote = _remote, Cache = _cache, Store = new DirectoryStore(layout.CacheDatabase), Log = _activity,
                    EventLog = _eventLog, SessionId = _sessionId, JournalDatabase = layout.CacheDatabase, Uploads = _uploads,
                    Notices = _notices
                };
                // Starting the queue picks up journal entries from earlier runs; PendingTotal is
                // read right after start to report how many are resumed.
                _uploads.Start(!_readOnly);
                var resumed = _uploads.PendingTotal;
                if (resumed > 0)
                {
                    _log.Info(LogCategory.Upload, "Journal fortsetzen", $"{resumed} noch nicht hochgeladene Änderung(en) aus einem früheren Lauf werden jetzt übertragen.", corr);
                }
                ReportJournalAudit(corr);
                ImportOrphansAtStart(machine, corr);
            }
            // These settings are reassigned on every pass, so reloaded values reach sessions that
            // keep running as well as new ones.
            _services.MappingRefresh = new MappingRefreshSettings { IntervalMinutes = machine.MappingRefreshMinutes, EventDriven = machine.MappingRefreshOnEvents, AutoRemove = machine.MappingAutoRemove };
            _services.Operations = Ops;
            ConfigureCapacity(machine, layout);
            // Writing needs all three conditions: the machine setting allows it, the product is
            // not globally read-only, and this agent is not in read-only mode.
            _services.AllowWrite = machine.AllowWrite && !ProductInfo.GlobalReadOnly && !_readOnly;
            _services.FileDatabaseMode = machine.FileDatabaseMode;
            _services.VersioningMode = machine.VersioningMode;
            _services.Profile = ResourceProfileValues.For(machine.ResourceProfile);
            // UploadQuietSeconds is turned into a TimeSpan, for example 5 gives five seconds.
            _uploads.Quiet = TimeSpan.FromSeconds(machine.UploadQuietSeconds);

            // Aus der Konfiguration abgeleitete Quellen, jeweils mit einer schreibgeschützten Variante.
            var desired = new List<DesiredDrive>();
            // The local copy is what the session factories capture, so sessions created later use
            // the services of this pass.
            var services = _services;
            foreach (var mapping in _config.Drives)
            {
                // Each desired drive carries two keys and factories, a writable and a read-only
                // variant, plus the descriptor used for the license check.
                var key = DriveSession.KeyFor(mapping);
                var readOnly = mapping with { AccessMode = AccessMode.ReadOnly };
                desired.Add(new DesiredDrive(key,
                    () => new DriveSession(mapping, services),
                    new EditionDrive(key, mapping.Letter, mapping.Label, "Bibliothek", IsCentral(mapping.Source), mapping.ReadOnly),
                    DriveSession.KeyFor(readOnly),
                    () => new DriveSession(readOnly, services)));
            }
            if (teamsSettings.Enabled)
            {
                // Belegt der konfigurierte Buchstabe schon eine gemountete Bibliothek, läuft die
                // Teams-Automatik sonst daneben her und entzieht den Zeichen ihren Buchstaben.
                var teamsBlocked = DriveLetterRules.TeamsBlocked(_config.Drives, teamsSettings);
                // A letter conflict is only logged; the blocked flag becomes part of the key, so a
                // change between blocked and unblocked produces a different key and replaces the
                // session.
                if (teamsBlocked is not null)
                {
                    _log.Warn(LogCategory.TeamsAutomation, "Buchstabenkonflikt", teamsBlocked, corr);
                }
                var readOnly = teamsSettings with { AccessMode = AccessMode.ReadOnly };
                desired.Add(new DesiredDrive(
                    TeamsSession.KeyFor(teamsSettings, teamsBlocked is not null),
                    () => new TeamsSession(teamsSettings, services, teamsBlocked) { Entries = EntriesFor(TeamsSession.KeyFor(teamsSettings, teamsBlocked is not null)) },
                    new EditionDrive(TeamsSession.KeyFor(teamsSettings, teamsBlocked is not null), teamsSettings.Letter, teamsSettings.DisplayName, "Teams-Automatik",
                        IsCentral(teamsSettings.Sources.GetValueOrDefault("Enabled")), teamsSettings.AccessMode == AccessMode.ReadOnly, teamsBlocked is not null),
                    TeamsSession.KeyFor(readOnly, teamsBlocked is not null),
                    () => new TeamsSession(readOnly, services, teamsBlocked) { Entries = EntriesFor(TeamsSession.KeyFor(readOnly, teamsBlocked is not null)) }));
            }
            // oneDriveOptions stays null when OneDrive is off; the hint update further down then
            // passes null.
            OneDriveOptions? oneDriveOptions = null;
            if (oneDriveSettings.Enabled)
            {
                // The detected sync client feeds the OneDrive plan, which may set a blocked reason
                // and a warning for that client.
                var syncClient = DetectSyncClient(oneDriveSettings, corr);
                oneDriveOptions = OneDriveOptions.Plan(oneDriveSettings, _config.Drives, teamsSettings, syncClient.Configured, corr);
                var options = oneDriveOptions;
                var readOnly = options with { Settings = options.Settings with { AccessMode = AccessMode.ReadOnly } };
                desired.Add(new DesiredDrive(DriveSession.KeyFor(options),
                    () => new DriveSession(options, services),
                    new EditionDrive(DriveSession.KeyFor(options), oneDriveSettings.Letter, oneDriveSettings.DisplayNameTemplate, "OneDrive",
                        IsCentral(oneDriveSettings.Sources.GetValueOrDefault("Enabled")), oneDriveSettings.AccessMode == AccessMode.ReadOnly, options.BlockedReason is not null),
                    DriveSession.KeyFor(readOnly),
                    () => new DriveSession(readOnly, services)));
            }
            // The configuration is captured once, so the site search and list checks and the later
            // list lookup all read the same snapshot.
            var now = _config;
            if (siteSettings.Enabled)
            {
                var siteBlocked = DriveLetterRules.SiteSearchBlocked(now);
                if (siteBlocked is not null)
                {
                    _log.Warn(LogCategory.CollectionDrive, "Buchstabenkonflikt", siteBlocked, corr);
                }
                var readOnly = siteSettings with { AccessMode = AccessMode.ReadOnly };
                desired.Add(new DesiredDrive(SiteSearchSession.KeyFor(siteSettings, siteBlocked is not null),
                    () => new SiteSearchSession(siteSettings, services, siteBlocked) { Entries = EntriesFor(SiteSearchSession.KeyFor(siteSettings, siteBlocked is not null)) },
                    new EditionDrive(SiteSearchSession.KeyFor(siteSettings, siteBlocked is not null), siteSettings.Letter, siteSettings.DisplayName, "Website-Suche",
                        IsCentral(siteSettings.Sources.GetValueOrDefault("Enabled")), siteSettings.AccessMode == AccessMode.ReadOnly, siteBlocked is not null),
                    SiteSearchSession.KeyFor(readOnly, siteBlocked is not null),
                    () => new SiteSearchSession(readOnly, services, siteBlocked) { Entries = EntriesFor(SiteSearchSession.KeyFor(readOnly, siteBlocked is not null)) }));
            }
            foreach (var list in now.Lists)
            {
                // Each list is checked for a letter conflict against the whole configuration; as
                // with Teams, the blocked flag is part of its key.
                var listBlocked = DriveLetterRules.ListBlocked(now, list);
                if (listBlocked is not null)
                {
                    _log.Warn(LogCategory.CollectionDrive, "Buchstabenkonflikt", listBlocked, corr);
                }
                var readOnly = list with { AccessMode = AccessMode.ReadOnly };
                desired.Add(new DesiredDrive(ListSession.KeyFor(list, listBlocked is not null),
                    () => new ListSession(list, services, listBlocked) { Entries = EntriesFor(ListSession.KeyFor(list, listBlocked is not null)) },
                    new EditionDrive(ListSession.KeyFor(list, listBlocked is not null), list.Letter, list.Label, "SharePoint-Liste",
                        IsCentral(list.Source), list.AccessMode == AccessMode.ReadOnly, listBlocked is not null),
                    ListSession.KeyFor(readOnly, listBlocked is not null),
                    () => new ListSession(readOnly, services, listBlocked) { Entries = EntriesFor(ListSession.KeyFor(readOnly, listBlocked is not null)) }));
            }

            // Lizenz anwenden.
            var held = ApplyEditionLimits(desired, corr);
            // The first item of each returned pair is the configuration key; sessions whose key is
            // not in this set no longer match the configuration.
            var keys = held.Select(desiredItem => desiredItem.Item1).ToHashSet();

            // Geänderte Konfiguration betrifft offene Dateien: zurückstellen statt erzwingen.
            // Nur Laufwerke, deren Konfiguration sich ändert.
            // Nur Laufwerke mit geöffneten Dateien warten; ein erneuter Versuch meldet sie nicht noch einmal.
            var deferred = _sessions.Where(s => !keys.Contains(s.ConfigKey) && s.OpenHandles > 0).ToList();
            foreach (var session in deferred)
            {
                _deferredSwitch = true;
                if (reported) continue;
                var text = $"Die Konfiguration von {session.Letter}: wurde geändert. Die Umstellung wartet, bis alle Dateien auf {session.Letter}: geschlossen sind.";
                _log.Write(new LogEntry { Category = LogCategory.Mount, Severity = LogSeverity.Warning, Operation = "Umstellung zurückgestellt", Result = "Dateien geöffnet", DriveLetter = session.Letter, Message = text, CorrelationId = corr });
                _notices.Add(NoticeKind.Info, $"Laufwerk {session.Letter}: Umstellung wartet", text, correlation: corr);
            }
            // Stops every session that is neither wanted anymore nor deferred; sessions with
            // unchanged keys keep running untouched.
            await StopSessionsCoreAsync(session => !keys.Contains(session.ConfigKey) && !deferred.Contains(session)).ConfigureAwait(false);
            var started = new List<IMountSession>();
            ReportLicense(corr);

            // Eine fehlende oder abgelaufene Lizenz gibt keine zusätzlichen Laufwerke frei.
            var permissions = LicensePermissions.For(SafeLicense());
            var licensed = LicensedDrives();

            // Laufwerke, die die Lizenz nicht erlaubt, werden nicht eingebunden.
            var held_back = held.Where(desiredItem => !LorvaLin.Drive.Core.Licensing.LicensedDrives.MayMount(desiredItem.Item1, permissions.NewDrives, licensed))
                .Select(desiredItem => $"{desiredItem.Item1.Split('|')[1]}:")
                .Distinct()
                .ToList();
            // The warning and notice appear only when the held-back list differs from the previous
            // one, compared in order; an empty list warns nothing and clears the remembered list.
            if (held_back.Count > 0 && !held_back.SequenceEqual(_heldBackDrives))
            {
                var held_back_text = $"Wegen der Lizenz nicht eingebunden: {string.Join(", ", held_back)}. {permissions.Notice}";
                _log.Warn(LogCategory.Configuration, "Lizenz", held_back_text, corr);
                _notices.Add(NoticeKind.License, "LorvaLin.Drive – Lizenz", held_back_text, correlation: corr);
            }
            _heldBackDrives = held_back;

            foreach (var (desiredKey, factory) in held)
            {
                // Sessions already running with the same key stay as they are, and drives the
                // license does not allow are skipped.
                if (_sessions.Any(existing => existing.ConfigKey == desiredKey) || !LorvaLin.Drive.Core.Licensing.LicensedDrives.MayMount(desiredKey, permissions.NewDrives, licensed))
                {
                    continue; // Konfiguration unverändert, bleibt eingebunden — oder Ersteintrag ohne Recht
                }
                var letter = desiredKey.Split('|')[1];
                // A non-blocked drive does not start while another session, for example a deferred
                // one, still holds its letter; blocked keys skip this check. A later pass can
                // start it once the letter is free.
                if (!desiredKey.Contains("|blockiert", StringComparison.Ordinal) && _sessions.Any(existing => string.Equals(existing.Letter, letter, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                var session = factory();
                // The factory is recorded together with the session it produced.
                _factories[session] = factory;
                _sessions.Add(session);
                started.Add(session);
            }
            // The count of unchanged sessions is the total minus the ones just created.
            if (started.Count > 0)
            {
                _log.Info(LogCategory.Configuration, "Laufwerke abgleichen", $"{started.Count} Laufwerk(e) werden eingebunden, {_sessions.Count - started.Count} bleiben unverändert eingebunden.", corr);
            }
            if (permissions.NewDrives)
            {
                // Only when new drives are allowed are the keys of all current sessions recorded
                // as licensed.
                RememberLicensedDrives(_sessions.Select(s => s.ConfigKey));
            }
            // All new sessions start in parallel; an exception from any of them goes to the catch
            // block below.
            await Task.WhenAll(started.Select(s => s.StartAsync())).ConfigureAwait(false);

            // OneDrive-Laufwerke zeigen den aktuellen Hinweis zum Synchronisierungsclient.
            foreach (var session in _sessions.OfType<DriveSession>().Where(s => s.IsOneDrive))
            {
                // Every OneDrive session, new or old, gets the current sync client warning, or
                // none when OneDrive is off.
                session.UpdateHint(oneDriveOptions?.SyncClientWarning);
            }
            // Bereits eingebundene Teams-Laufwerke übernehmen die aktuellen Einstellungen.
            foreach (var teams in _sessions.OfType<TeamsSession>().Where(t => !started.Contains(t)).ToList())
            {
                // Reading the memberships may fail; the failure is logged and the other sessions
                // continue, while cancellation still propagates.
                try { await teams.ApplySettingsAsync(teamsSettings, corr).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.Warn(LogCategory.TeamsAutomation, "Mitgliedschaften lesen", $"Die Teams-Mitgliedschaften konnten nicht neu gelesen werden: {ex.Message}", corr);
                }
            }
            // Site search and list sessions that were already running are refreshed with their
            // current settings; a list session is matched by slot, and one with no matching slot
            // is left unchanged.
            foreach (var session in _sessions.Where(s => s is SiteSearchSession or ListSession && !started.Contains(s)).ToList())
            {
                try
                {
                    if (session is SiteSearchSession site)
                    {
                        await site.ApplySettingsAsync(siteSettings, corr).ConfigureAwait(false);
                    }
                    else if (session is ListSession listSession && now.Lists.FirstOrDefault(l => l.Slot == listSession.Slot) is { } listSettings)
                    {
                        await listSession.ApplySettingsAsync(listSettings, corr).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.Warn(LogCategory.CollectionDrive, "Neu abfragen", $"Laufwerk {session.Letter}: konnte nicht neu abgefragt werden: {ex.Message}", corr);
                }
            }
            // An empty message marks the end of a complete start pass.
            _message = "";
            // Lese-Cache-Grenzen nach dem Start prüfen
            _ = Task.Run(() => _cache.EnforceLimitsAsync(CancellationToken.None));
        }
        catch (Exception ex)
        {
            // Wichtig: auch ein unerwarteter Fehler setzt den Zustand — sonst bleibt alles auf
            // "Startet …" hängen, ohne Hinweis für die IT.
            Fail($"Unerwarteter Fehler beim Start: {ex.Message}", EventIds.UnexpectedError);
            // _log may still be null if the failure happened before it was created, so the error
            // entry is then skipped.
            _log?.Error(LogCategory.AgentLifecycle, "Start", ex.ToString(), ex);
        }
        finally
        {
            _lifecycle.Release();
        }
    }
}
