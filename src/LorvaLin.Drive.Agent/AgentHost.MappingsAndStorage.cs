/*
 * Builds the license status for the data interface, checks the sign-in environment on multi-user
 * hosts, refreshes server-side drive mappings on system events or on request, and prepares local
 * storage for unsent changes. The cache-root result in `_cacheRoot` is shared state:
 * `EffectiveCacheRoot` fills it, and `OtherOverflows` (called from `PrepareStorage`) and
 * `ReportCacheRoot` read it. So `EffectiveCacheRoot` has to run first, or no alternate or
 * unreachable cache root is reported. `PrepareStorage` picks the layout once, may migrate legacy
 * data into the profile, and publishes `_layout` and `_staging` only after that decision. Several
 * checks (`_joinChecked`, `_refreshEventsWired`, `_cacheRootReported`, `_layout`) are one-shot
 * guards per agent.
 */
using System.Security.Principal;
using System.Text.RegularExpressions;
using LorvaLin.Drive.Agent;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.FileSystem.Persistence;
using LorvaLin.Drive.FileSystem.Write;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Logging;
using LorvaLin.Drive.Policy;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Licensing;
using System.Globalization;

namespace LorvaLin.Drive.Agent;

/// <summary>
/// Eine Instanz pro Windows-Benutzer. Baut die Login-Sitzung auf, startet die CBFS-Laufwerke
/// aus der serverseitigen Zuordnung, draint die Uploads staged, bedient die IPC-Schnittstelle und gibt
/// beim Abmelden alles wieder frei – ohne Neuanmeldung.
/// </summary>
internal sealed partial class AgentHost : IDisposable
{
    /// <summary>Lizenzstand für die Datenschnittstelle: Status, Edition mit Laufwerksplanung, Freigaben
    /// und aktive Merkmale.</summary>
    private LicenseDto BuildLicenseDto()
    {
        // The license state is read once, so every field of the DTO describes the same snapshot.
        var state = SafeLicense();
        // The gate is derived from that same state and supplies the allowed-new-drives and
        // allowed-new-changes flags and the notice text.
        var gate = LicensePermissions.For(state);
        // One fixed instant is used for the limited-edition check, the limits text and the feature
        // filter, so they cannot disagree across a second boundary.
        var now = DateTimeOffset.UtcNow;
        // A null result means no limited edition; every edition-related field below is then null
        // or empty.
        var limited = EditionDrives.LimitedEditionName(state, now);
        // Edition URLs are read from the registry on each call, so a changed setting shows up
        // without a restart.
        var editionSettings = EditionSettings.Read(_registry);
        // `RequestUrl` is set when a limited edition applies or an offer text exists. A feature
        // with an expiry shows the local date one second before that expiry, so a feature ending
        // at local midnight shows the previous day as its last day.
        return new LicenseDto
        {
            LimitedEdition = limited,
            EditionLimits = limited is null ? null : EditionDrives.LimitsText(state, now),
            EditionSummary = limited is null || _editionPlan.Count == 0 ? null : EditionDrives.Summary(_editionPlan),
            EditionDrives = limited is null
                ? []
                : EditionDriveDtos(),
            SupportNote = limited is null ? null
                : $"{limited}: kein Herstellersupport, Dokumentation unter {editionSettings.DocsUrl}",
            UpgradeUrl = limited is null ? null : editionSettings.UpgradeUrl,
            RequestUrl = limited is null && OfferText(state, editionSettings) is null ? null : editionSettings.RequestUrl,
            OfferText = OfferText(state, editionSettings),
            Status = state.Status.ToString(),
            StatusText = state.StatusText,
            Message = state.Message,
            DaysLeft = state.DaysLeft,
            ExpiresUtc = state.ExpiresUtc?.UtcDateTime,
            GraceEndsUtc = state.GraceEndsUtc?.UtcDateTime,
            NewDrivesAllowed = gate.NewDrives,
            NewChangesAllowed = gate.NewChanges,
            Notice = gate.Notice,
            Customer = state.Customer,
            Seats = state.Seats,
            Model = state.Model,
            Source = state.Source,
            LicenseId = state.LicenseId?.ToString("D"),
            KeyProblem = state.KeyProblem,
            Ignored = state.Ignored,
            Features = state.Features.Where(f => f.IsActive(now)).Select(f =>
                f.Name + (f.ExpiresUtc is { } until ? " bis " + until.ToLocalTime().AddSeconds(-1)
                    .ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")) : "")).ToList(),
            HeldBackDrives = _heldBackDrives
        };
    }

    /// <summary>Entra-Bereinigung für Terminalserver; nichts wird automatisch entfernt.</summary>
    private void CheckSignInEnvironment(MachineSettings m, Guid corr)
    {
        // The guard covers the whole method, including the login-method warning, so repeated
        // logins within one agent report nothing twice.
        if (_joinChecked) return; // die Prüfung läuft einmal je Agent
        _joinChecked = true;
        var sharedHost = LoginMethodRules.IsSharedHost;
        // This warning depends only on the configured login method and the host type, not on the
        // join state queried below.
        if (LoginMethodRules.WamOnSharedHost(m.LoginMethod, sharedHost))
        {
            var text = $"Eingestellt ist „{LoginMethodText.DisplayName(m.LoginMethod)}“; auf diesem "
                       + "Mehrbenutzer-Host meldet sich LorvaLin.Drive nur im Browser an.";
            _log?.Warn(LogCategory.Authentication, "Anmeldemethode", text, corr);
            Ops.Write(OperationsEvent.WamPolicyIgnored, LogSeverity.Warning, text);
        }
        // Single-user hosts stop here, so `JoinProbe` is never queried on them.
        if (!sharedHost) return; // die Bereinigung gilt nur Mehrbenutzer-Hosts
        AadJoinState state;
        // Only the two caught exception types end the check with a warning; any other exception
        // propagates to the caller.
        try { state = JoinProbe.Query(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _log?.Warn(LogCategory.Authentication, "Entra-Registrierung",
                "Abfrage der Entra-Bindung nicht möglich: " + ex.Message, corr);
            return;
        }
        // The tenant identifier goes into the log and the event only as a hash.
        if (AadJoinRules.WorkplaceJoinOnSharedHost(state, sharedHost))
        {
            // Hash statt Tenant-Kennung; nichts wird automatisch entfernt.
            var text = "Das Konto des Benutzers ist auf diesem Mehrbenutzer-Host in Entra ID registriert (Tenant "
                       + $"{EventText.Hash(state.TenantId)}). Das kann die gemeinsame Office-Aktivierung "
                       + "stören; Bereinigung siehe ANMELDUNG-TERMINALSERVER.md. Nicht automatisch entfernt.";
            _log?.Warn(LogCategory.Authentication, "Entra-Registrierung", text, corr);
            Ops.Write(OperationsEvent.WorkplaceJoinOnSharedHost, LogSeverity.Warning, text);
            // The marker in the token cache directory records that the user notice was already
            // shown, so the notice appears once per account, not at every agent start.
            var notice = Path.Combine(UserPaths.TokenCacheDirectory, WorkplaceNoticeMarker);
            if (!File.Exists(notice))
            {
                _notices.Add(NoticeKind.Info, "LorvaLin.Drive – Entra-Registrierung",
                    "Dieses Konto ist auf dem Terminalserver in Entra registriert. Das kann die "
                    + "Office-Aktivierung stören. Bitte die IT informieren.", null, corr);
                // Write failures are swallowed, so if the marker cannot be created the notice is
                // simply shown again at the next start.
                try
                {
                    Directory.CreateDirectory(UserPaths.TokenCacheDirectory);
                    // The content is only informational; the check above looks only at whether the
                    // file exists.
                    File.WriteAllText(notice, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        // On shared hosts this check runs whether or not a workplace join was found.
        if (AadJoinRules.HybridJoinFailed(state))
        {
            _log?.Warn(LogCategory.Authentication, "Entra-Registrierung",
                "Der Host ist Domänenmitglied und für Hybrid Join eingerichtet, aber nicht in Entra ID "
                + "eingebunden (dsregcmd /status als Administrator prüfen).", corr);
            Ops.Write(OperationsEvent.HybridJoinFailed, LogSeverity.Warning,
                "Der Host ist Domänenmitglied und für Hybrid Join eingerichtet, aber nicht in Entra ID "
                + "eingebunden (dsregcmd /status als Administrator prüfen).");
        }
    }

    /// <summary>Auslöseereignisse für die Zuordnungsaktualisierung: Rückkehr aus dem
    /// Standby, Sitzungswechsel, Netzrückkehr – höchstens mit der Mindestspanne je Laufwerk.</summary>
    private void WireRefreshEvents()
    {
        // `SystemEvents` and `NetworkChange` are static, so without this guard each repeated call
        // would add handlers and trigger several refreshes per event.
        if (_refreshEventsWired) return;
        _refreshEventsWired = true;
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Resume) RefreshOnEvent("Aufwachen");
        };
        SystemEvents.SessionSwitch += (_, e) =>
        {
            // Logon and remote connect are both reported as a login; only unlock gets its own
            // reason text.
            if (e.Reason is SessionSwitchReason.SessionLogon
                         or SessionSwitchReason.RemoteConnect or SessionSwitchReason.SessionUnlock)
                RefreshOnEvent(e.Reason == SessionSwitchReason.SessionUnlock ? "Entsperren" : "Anmeldung");
        };
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            if (e.IsAvailable) RefreshOnEvent("Netzrückkehr");
        };
    }

    private void RefreshOnEvent(string reason)
    {
        // Only an explicit `true` enables event refreshes: a missing configuration counts as off,
        // and nothing is started once shutdown has begun.
        if (_config?.Machine.MappingRefreshOnEvents != true || _shutdown.Task.IsCompleted) return;
        // The snapshot lets sessions be added or removed while the loop runs.
        foreach (var c in _sessions.ToList().OfType<CollectionSession>())
        {
            // Per-drive throttle: if the minimum age were five minutes and the last success was
            // three minutes ago, this drive is skipped.
            if (DateTime.UtcNow - c.LastSuccessUtc <= MappingRefreshSettings.EventMinimumAge) continue;
            // The task is not awaited; event handlers start the refresh and return at once.
            c.RequestRefreshAsync(reason, manual: false);
        }
    }


    /// <summary>Manuelles Aktualisieren aus der Datenschnittstelle: eine bereits
    /// eingebundene Büroablage bleibt; zuvor erfolglose Laufwerke werden erneut versucht.</summary>
    private async Task<string> RefreshMappingsAsync(string? letter, string reason)
    {
        // Normalizes input such as " e: " to "E"; blank or null means all drives.
        letter = string.IsNullOrWhiteSpace(letter) ? null : letter.Trim().TrimEnd(':').ToUpperInvariant();
        var lines = new List<string>();
        var retryOneDrive = false;
        // A snapshot of the sessions, filtered case-insensitively by drive letter when one was
        // given.
        foreach (var session in _sessions.ToList().Where(s => letter is null
                     || string.Equals(s.Letter, letter, StringComparison.OrdinalIgnoreCase)))
        {
            switch (session)
            {
                case CollectionSession c:
                    // Collection sessions are refreshed one after another, so the reply waits for
                    // every matching drive.
                    var result = await c.RequestRefreshAsync(reason, manual: true).ConfigureAwait(false);
                    lines.Add($"{c.Letter}: {result.Summary()}");
                    break;
                // OneDrive-Laufwerke werden mit dem bestehenden Auto-Wiederholen erneut versucht.
                case DriveSession drive when drive.Status.Kind.Contains("OneDrive", StringComparison.OrdinalIgnoreCase):
                    // OneDrive drives are recognized by their status kind text; they are only
                    // flagged here and retried together after the loop.
                    retryOneDrive = true;
                    lines.Add(drive.Letter + ": OneDrive wird neu geprüft.");
                    break;
                default:
                    // Other drives are mentioned only when a specific letter was requested, so a
                    // refresh of all drives stays silent about them.
                    if (letter is not null)
                        lines.Add(session.Letter + ": manuell zugeordnetes Laufwerk – keine "
                                  + "automatische Aktualisierung nötig.");
                    break;
            }
        }
        // The OneDrive retry runs in the background; the reply does not wait for its outcome.
        if (retryOneDrive) _ = Task.Run(RetryFailedAsync);
        // An empty result still produces a reply that distinguishes "nothing mounted" from "this
        // letter not mounted".
        if (lines.Count == 0)
            lines.Add(letter is null ? "Keine automatisch ermittelten Laufwerke eingebunden."
                : $"Laufwerk {letter}: nicht eingebunden.");
        // The log gets one space-separated line, while the caller gets one line per drive.
        _log?.Info(LogCategory.Mount, "Zuordnungen aktualisieren", string.Join(" ", lines));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Manuelle Entfernung vorgemerkter, nicht benutzter Sammelordner.</summary>
    private async Task<string> RemoveMarkedMappingsAsync(string? letter)
    {
        // The letter is trimmed and its colon removed but not upper-cased, which the
        // case-insensitive comparison makes up for. A null letter matches no session.
        var target = _sessions.ToList().OfType<CollectionSession>()
            .FirstOrDefault(c => string.Equals(c.Letter, letter?.Trim().TrimEnd(':'),
                StringComparison.OrdinalIgnoreCase));
        if (target is null) return $"Laufwerk {letter}: kein Sammellaufwerk eingebunden.";
        // Each manual removal gets its own new correlation id.
        var removed = await target.RemoveMarkedNowAsync(Guid.NewGuid()).ConfigureAwait(false);
        // The result lists the removed folder names. An empty list means no marked folder
        // qualified because of open files or pending changes.
        return removed.Count == 0
            ? $"{target.Letter}: Nichts entfernt (kein vorgemerkter Ordner ohne geöffnete Datei "
              + "und ohne ausstehende Änderungen)."
            : $"{target.Letter}: {removed.Count} vorgemerkte Ordner entfernt: {string.Join(", ", removed)}.";
    }

    /// <summary>
    /// Created on first use and reused afterwards.
    /// </summary>
    private IOperationsLog Ops => _ops ??=
        new EtwOperationsLog(_eventLog);

    /// <summary>Wirksame Cache-Stammverzeichnis zur Laufzeit: gleiche Rangfolge wie beim
    /// Start, ungültige Einstellung fällt auf den Standard zurück. Das Ergebnis gilt je Sitzung – ein
    /// umkonfiguriertes Stammverzeichnis wirkt erst beim nächsten Start.</summary>
    private string EffectiveCacheRoot(MachineSettings m)
    {
        // The first result is kept for the agent's lifetime, so a changed cache-root setting takes
        // effect only at the next start.
        if (_effectiveCacheRoot is not null) return _effectiveCacheRoot;
        var (root, result) = CacheRootCheck.Effective(m.CacheRoot, _cacheRootProbe, true);
        // The check result is kept for `OtherOverflows` and `ReportCacheRoot`, which read it
        // later.
        _cacheRoot = result;
        _effectiveCacheRoot = root;
        return root;
    }

    /// <summary>Ausweichcaches anderer Windows-Konten – wirksame Stammverzeichnis-Rangfolge des
    /// jeweiligen Kontos, gezählt werden nur vorhandene Warteschlangenordner. Der Steuerhinweis meldet
    /// zusätzlich einen nicht erreichbaren eingestellten Stammordner.</summary>
    private (IReadOnlyList<string> Waiting, string? Unreachable) OtherOverflows(string sid)
    {
        // The queue directory under the expanded fallback root for this account.
        var defaultDir = Path.Combine(
            Environment.ExpandEnvironmentVariables(CacheRootCheck.FallbackRoot), sid, "ungesendet");
        // If the configured root is usable, only the fallback queue counts as an alternate.
        if (_cacheRoot is { Ok: true } ok)
        {
            // Full, case-insensitive paths are compared, so a configured root that resolves to the
            // fallback location yields no alternate.
            var fallbackDiffers = !string.Equals(
                Path.GetFullPath(Path.Combine(ok.Expanded, sid, "ungesendet")),
                Path.GetFullPath(defaultDir), StringComparison.OrdinalIgnoreCase);
            // Nothing is unreachable in this branch.
            return (fallbackDiffers ? new[] { defaultDir } : [], null);
        }
        // Eingestellter Stammordner nicht verwendbar: ein dort vorhandener Warteschlangenordner zählt mit,
        // sonst gilt der Ordner als nicht erreichbar.
        if (_cacheRoot is null or { Expanded: null or "" } or { Problem: CacheRootProblem.NotConfigured })
            return ([], null);
        // The configured root was expanded but is unusable; its queue directory is probed
        // directly.
        var dir = Path.Combine(_cacheRoot.Expanded, sid, "ungesendet");
        var exists = false;
        // Errors while probing count as not existing.
        try { exists = Directory.Exists(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // An existing queue is offered as an alternate so waiting work is still counted; a missing
        // one is reported as unreachable.
        return exists ? ([dir], null) : ([], dir);
    }

    private void ReportCacheRoot(Guid corr)
    {
        // Reports once per agent, and only when a check result exists and says the root is
        // unusable.
        if (_cacheRootReported || _cacheRoot is not { Ok: false } root) return;
        _cacheRootReported = true;
        // `_effectiveCacheRoot` is the fallback root that `EffectiveCacheRoot` chose in place of
        // the configured one.
        var text = $"Das Cache-Stammverzeichnis „{root.Expanded}“ ist nicht verwendbar ({root.Reason}). "
                   + $"LorvaLin.Drive verwendet stattdessen {_effectiveCacheRoot}. Bitte die Einstellung "
                   + "„Cache-Stammverzeichnis“ auf einen lokalen NTFS-Datenträger ändern.";
        _log?.Warn(LogCategory.Mount, "Cache-Stammverzeichnis", text, corr);
        // The event names where the setting came from, or "Standard" when no source is recorded.
        Ops.Write(OperationsEvent.CacheRootFallback, LogSeverity.Warning,
            $"Grund: {root.Reason}. Herkunft der Einstellung: {_config?.Machine.Sources.GetValueOrDefault("CacheRoot", "Standard")}. "
            + "Ausweichort: %ProgramData%\\LorvaLin.Drive\\Users.");
        _notices.Add(NoticeKind.Info, "LorvaLin.Drive – Cache-Verzeichnis",
            $"Das eingestellte Cache-Verzeichnis ist nicht verwendbar ({root.Reason}). LorvaLin.Drive "
            + "arbeitet mit dem Standardort weiter; bitte die IT informieren.", null, corr);
    }

    /// <summary>
    /// Both marker paths dereference `_layout`, so they are valid only after `PrepareStorage` has
    /// set it.
    /// </summary>
    private string ProfileRunMarker => Path.Combine(_layout!.ProfileRoot, "agent.aktiv");
    private string LogoffMarker => Path.Combine(_layout!.ProfileRoot, "abmeldung.aktiv");

    /// <summary>
    /// Sets up the staging store and journal once; only the owner runs the migration and creates
    /// the journal file.
    /// </summary>
    private void PrepareStorage(MachineSettings m, bool owner, Guid corr)
    {
        // Once a layout exists the call does nothing, so later calls with new settings cannot
        // change it.
        if (_layout is not null) return;
        // Einstellungen des ersten Aufbaus festhalten.
        if (_running is null) _running = m;
        // The storage environment is detected once here and determines the layout.
        _storage = StorageEnvironment.Detect(_probe);
        var layout = StorageLayout.For(_paths!, _storage);
        // A setting of 1 keeps unsent data on the host only; every other value keeps it in the
        // profile with overflow.
        var placement = m.UnsentPlacement == 1
            ? UnsentPlacement.HostOnly : UnsentPlacement.ProfileWithOverflow;
        // Converted with long arithmetic: 512 MB becomes 536,870,912 bytes with no int overflow.
        var limitBytes = m.UnsentProfileMaxMB * 1024L * 1024L;
        // Caches anderer Windows-Konten und Erreichbarkeit des eingestellten Stammordners.
        var (alternates, unreachable) = OtherOverflows(_paths!.Sid);
        // A local builder applies the same settings when the layout is later replaced by the
        // legacy one. An overflow root exists only in profile mode and only when the host queue
        // differs from the write root.
        StagingStore BuildStore(StorageLayout l) =>
            StagingStore.Build(l.WriteRoot, () => _probe!.IsDemandHydrated(l.WriteRoot),
                placementDefault: placement,
                overflowRoot: l.Mode == StorageMode.Profile
                    && !string.Equals(l.WriteRoot, l.HostUnsentDirectory, StringComparison.OrdinalIgnoreCase)
                        ? l.HostUnsentDirectory : null,
                policyLimitBytes: limitBytes,
                alternateCacheRoots: alternates,
                unreachableCacheRoot: unreachable);
        var staging = BuildStore(layout);
        // Only the owning instance migrates, and only when the old layout still holds data to
        // move.
        if (owner && JournalMigration.Needed(layout))
        {
            // Alter Bestand wird in das neue Profil übernommen. Gelingt das nicht, bleiben die alten Daten
            // unverändert an ihrem Ort, und der Agent arbeitet dort weiter wie bisher.
            var migration = new JournalMigration().Run(layout, staging);
            // On failure the old data stays untouched and the migration is tried again at the next
            // start.
            if (migration.Failed)
            {
                // The log message contains the full error and path; the operations event below
                // gets a version with paths anonymized.
                var text = $"Journal und ungesendete Inhalte aus der Vorversion konnten nicht übernommen "
                           + $"werden ({migration.Error}). Die Daten bleiben unverändert am alten Ort "
                           + $"({layout.HostRoot}); LorvaLin.Drive arbeitet dort wie bisher weiter und versucht "
                           + "die Übernahme beim nächsten Start erneut.";
                _log.Write(new LogEntry
                {
                    Category = LogCategory.Journal, Severity = LogSeverity.Error,
                    Operation = "Journal übernehmen", Result = "Fehlgeschlagen",
                    Message = text, CorrelationId = corr
                });
                Ops.Write(OperationsEvent.MigrationFailed, LogSeverity.Error,
                    "Übernahme abgebrochen, alte Daten unverändert, Rückfall auf den bisherigen Ort. "
                    + "Fehler: " + Anonymize(migration.Error!));
                _notices.Add(NoticeKind.Info, "LorvaLin.Drive – Übernahme verschoben",
                    "Die Daten der Vorversion konnten noch nicht übernommen werden. Es geht nichts verloren; "
                    + "LorvaLin.Drive arbeitet wie bisher weiter und versucht es beim nächsten Start erneut.",
                    null, corr);
                // Rückfall: derselbe Agent arbeitet mit den unveränderten alten Daten am bisherigen Ort
                // weiter, statt an einem halben Neustart zu scheitern.
                layout = StorageLayout.Legacy(_paths!,
                    "Übernahme fehlgeschlagen; Daten bleiben am bisherigen Ort.");
                // The store is rebuilt so that staging points at the legacy location, not the new
                // profile.
                staging = BuildStore(layout);
            }
            else if (migration.Migrated)
            {
                // On success the old files stay in place; the counts describe what was copied.
                var text = $"Journal und ungesendete Inhalte der Vorversion übernommen: {migration.Entries} "
                           + $"Einträge, {migration.Contents} Inhalte ({migration.Bytes:N0} Bytes) nach "
                           + $"{layout.ProfileRoot}. Die alten Dateien bleiben unverändert erhalten "
                           + "(journal.db.migriert-0.7, write\\).";
                _log.Write(new LogEntry
                {
                    Category = LogCategory.Journal, Severity = LogSeverity.Info,
                    Operation = "Journal übernehmen", Result = "OK", Message = text,
                    CorrelationId = corr
                });
                // Entry count and byte count are also passed as numeric event fields.
                Ops.Write(OperationsEvent.MigrationCompleted, LogSeverity.Info,
                    $"Übernahme abgeschlossen ({migration.Entries} Einträge, {migration.Contents} Inhalte, "
                    + $"davon ohne Inhalt schon vorher: {migration.MissingContents}).",
                    migration.Entries, migration.Bytes);
            }
        }
        // Published only after the migration decision, so the guard above never sees a half-chosen
        // layout.
        _layout = layout;
        // From here on `_staging` is the store that every later write goes through.
        _staging = staging;
        // Hinweis, sobald neue Arbeit in den Überlauf ausweicht.
        _staging.Overflowed += (used, limit) =>
        {
            // The paths are read when the event fires, from the layout current at that moment.
            _log.Info(LogCategory.Journal, "Überlauf",
                $"Das Profil belegt {used} von höchstens {limit} Byte – neue Ablösestränge und Inhalte werden auf "
                + $"{_layout!.Shadow!.WriteRoot} gehalten; die bestätigten Ablösestränge bleiben in {_layout.WriteRoot} "
                + $"und werden automatisch zurückgeführt.");
            // The bytes in use are passed as an event field so monitoring can evaluate the figure.
            Ops.Write(OperationsEvent.UnsentOverflowToHost, LogSeverity.Warning,
                $"Im LorvaLin.Drive-Überlauf-Ordner. Das Profil belegt {used} von höchstens {limit} Byte – neue "
                + $"Ablösestränge und Inhalte werden auf {_layout!.Shadow!.WriteRoot} gehalten. Unverzüglichen "
                + "Ablauf: die in Backup-Standort sind ganz besonders gefährdet (REQ-174). Die bestätigten "
                + $"Ablösestränge bleiben in {_layout.WriteRoot} und werden automatisch zurückgeführt.",
                bytes: used);
        };
        // Only the owner creates the journal database; in-memory layouts have no file.
        if (owner)
            try
            {
                // Creation errors of the three caught types are logged and not rethrown, so
                // storage setup still completes.
                if (layout.Mode != StorageMode.InMemory) JournalStore.InitializeFile(layout.JournalDatabase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
            {
                // The error is logged with the journal path and the exception.
                _log!.Error(LogCategory.Journal, "Journal anlegen",
                    $"Das Journal {layout.JournalDatabase} lässt sich nicht anlegen.", ex, corr);
            }
        // The storage report runs for owner and non-owner alike, after the layout is final.
        ReportStorage(m, corr);
    }

    /// <summary>Pfade in Fehlertexten durch einen Platzhalter ersetzen.</summary>
    internal static string Anonymize(string? text) =>
        text is null ? "" : Regex.Replace(text, @"([A-Za-z]:\\|\\\\)[^\s:;,""]*", "<Pfad>");
}
