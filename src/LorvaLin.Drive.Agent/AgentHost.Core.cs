using System.Globalization;
using System.Text.Json;
using ELNERIA.Transfer;
using LorvaLin.Drive.Agent.Performance;
using LorvaLin.Drive.Agent.Session;
using LorvaLin.Drive.Cbfs;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.Core.Telemetry;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.FileSystem.Admin;
using LorvaLin.Drive.FileSystem.Capacity;
using LorvaLin.Drive.FileSystem.Write;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Licensing;
using LorvaLin.Drive.Logging;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.SharePoint;
using Microsoft.Win32;

namespace LorvaLin.Drive.Agent;

/// <summary>
/// Der Kern des Agenten: Zustand, Start und Ende, die Datenschnittstelle der Sitzung und die kleinen Hilfen,
/// auf die sich die übrigen Teile stützen.
/// </summary>
internal sealed partial class AgentHost : IDisposable
{
    private const int CbfsModuleDriver = 2;     // MODULE_DRIVER
    private const string WorkplaceNoticeMarker = "entra-registrierung-gemeldet.txt";
    private const string LicensedDrivesFile = "laufwerke-bekannt.txt";

    private readonly IEventLogWriter _eventLog;
    private readonly int _sessionId;
    private readonly string? _devConfigPath;
    private readonly IRegistryReader _registry;
    private readonly ConfigurationLoader _loader;
    private readonly DriveLicenseOptions _licenseOptions;
    private readonly IStorageProbe _probe;
    private readonly ICacheRootProbe _cacheRootProbe;
    private readonly IVolumeProbe _volume;
    private readonly NoticeBoard _notices = new();
    private readonly List<IMountSession> _sessions = [];
    private readonly Dictionary<IMountSession, Func<IMountSession>> _factories = [];
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private readonly TaskCompletionSource _shutdown = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private readonly List<FileSystemWatcher> _configWatchers = [];
    // Geglättete Hochladegeschwindigkeit aller Laufwerke für die Abmeldeschätzung.
    private readonly UploadRateMeter _uploadRate = new(() => Telemetry.AllDrives.Append(Telemetry.Session).Sum(d => Interlocked.Read(ref d.BytesUploaded)));

    private AgentConfiguration? _config;
    private IReadOnlyList<string> _warnings = [];
    private UserPaths? _paths;
    private SqliteActivityLog? _log;
    private ActivityTracker? _activity;
    private TraySupervisor? _tray;
    private AgentState _state = AgentState.Starting;
    private string _message = "Startet …";
    private UserWriteLock? _writeLock;
    private StagingStore? _staging;
    private StorageLayout? _layout;
    private StorageReport? _storage;
    private CacheRootResult? _cacheRoot;
    private string? _effectiveCacheRoot;
    private MsalTokenProvider? _tokens;
    private GraphDriveService? _remote;
    private TransferEngine? _transfer;
    private string? _transferKey;
    private ResourceProfile _profile;
    private MachineSettings? _running;
    private PerformanceService? _perf;
    private CapacityGuard? _capacity;
    private bool _readOnly;
    private IReadOnlyList<EditionDriveDecision> _editionPlan = [];
    private string? _editionReportedKey;
    private List<string> _heldBackDrives = [];
    private DriveLicenseService? _license;
    private string? _licenseError;
    private string? _licenseReportedKey;
    private DateTime _licenseReminderUtc;
    private CollectionEntryStore? _collectionEntries;
    private bool _joinChecked, _refreshEventsWired, _cacheRootReported, _sessionEnding, _watchingConnection, _pendingNoticed;
    private IOperationsLog? _ops;
    private IReadOnlyList<string>? _restartPending;
    private Timer? _reloadTimer;
    private Timer? _rateTimer;

    // Lese-Cache, Upload-Warteschlange und Dienste der Laufwerke: setzt der Start; Tests setzen sie dort,
    // wohin der Start unter Linux nicht kommt (Windows-Identität, Schreibsperre).
    internal ReadCache? _cache;
    internal UploadQueue? _uploads;
    internal MountServices? _services;
    // Umstellung wegen geöffneter Dateien zurückgestellt: setzt der Start, die Wartung versucht sie erneut.
    internal bool _deferredSwitch;

    private IAadJoinProbe JoinProbe { get; } = new WindowsAadJoinProbe();

    public AgentHost(IEventLogWriter eventLog, int sessionId, string? devConfigPath)
        : this(eventLog, sessionId, devConfigPath, new WindowsRegistryReader(), new WindowsStorageProbe(), new WindowsCacheRootProbe())
    {
    }

    /// <summary>Mit den Nahtstellen der Bibliotheken (Registry, Profil, Cache-Stammverzeichnis, Lizenzablagen,
    /// Betriebsprotokoll, Datenträger des Caches); ohne Angabe gelten die Windows-Ablagen.</summary>
    internal AgentHost(IEventLogWriter eventLog, int sessionId, string? devConfigPath, IRegistryReader registry,
        IStorageProbe probe, ICacheRootProbe cacheRootProbe, DriveLicenseOptions? licenseOptions = null, IOperationsLog? ops = null,
        IVolumeProbe? volume = null)
    {
        _eventLog = eventLog;
        _sessionId = sessionId;
        _devConfigPath = devConfigPath;
        _registry = registry;
        _probe = probe;
        _cacheRootProbe = cacheRootProbe;
        _ops = ops;
        _volume = volume ?? new WindowsVolumeProbe();
        // Entwicklungsstart: nur die angegebene Datei, keine config.json aus %ProgramData% und keine Benutzerkonfiguration.
        _loader = new ConfigurationLoader(registry, devConfigPath);
        // Der Agent hält den Beginn des Testzeitraums fest, damit er endet.
        _licenseOptions = (licenseOptions ?? new DriveLicenseOptions()) with
        {
            PersistTrial = true,
            Registry = licenseOptions?.Registry ?? registry,
            ConfiguredTenant = () => _config?.Machine.TenantId,
        };
    }

    /// <summary>
    /// Startet die Laufwerke, bedient die Datenschnittstelle der Sitzung und läuft, bis „Beenden“ kommt
    /// (Datenschnittstelle, Update, Abmeldung).
    /// </summary>
    public async Task RunAsync()
    {
        await using var pipe = new PipeServer(HandleAsync, SubscribeAsync);
        pipe.Rejected += reason => _log?.Warn(LogCategory.Connection, "Datenschnittstelle", reason);
        pipe.Start();
        await using var admin = PipeServer.ForAdmin(HandleAdminAsync);
        admin.Rejected += reason => _log?.Warn(LogCategory.Connection, "Admin-Kanal", reason);
        admin.Start();
        _rateTimer = new Timer(_ => _uploadRate.Sample(), null, TimeSpan.Zero, TimeSpan.FromSeconds(5));

        await StartAsync("Start").ConfigureAwait(false);
        WatchConfiguration();
        WireRefreshEvents();
        // Abmeldung (WM_ENDSESSION): offene Uploads innerhalb der Frist hochladen, dann beenden.
        SystemEvents.SessionEnded += (_, _) => EndSession(true);
        if (_config is { } config) CheckSignInEnvironment(config.Machine, Guid.NewGuid());
        var tray = SuperviseTrayAsync();

        while (!_shutdown.Task.IsCompleted)
        {
            await Task.WhenAny(Task.Delay(RetryInterval), _shutdown.Task).ConfigureAwait(false);
            if (!_shutdown.Task.IsCompleted) await MaintainAsync().ConfigureAwait(false);
        }

        _state = AgentState.Stopping; _message = "Wird beendet …";
        await tray.ConfigureAwait(false);
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try { await StopSessionsCoreAsync(_ => true).ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
        if (_layout is not null && !_readOnly) TryDelete(ProfileRunMarker);
        _log?.Info(LogCategory.AgentLifecycle, "Agent beendet", $"LorvaLin.Drive {ProductInfo.Version}, Sitzung {_sessionId}.");
        _eventLog.Write(EventIds.AgentStopped, LogSeverity.Info, $"LorvaLin.Drive-Agent {ProductInfo.Version} beendet.");
        _stopped.TrySetResult();
    }

    /// <summary>Regelmäßig aus der Laufschleife: Lizenzbericht, erneuter Versuch gescheiterter Laufwerke,
    /// Warten auf eine fehlende Verbindung, erneuter Versuch einer zurückgestellten Umstellung, Hinweis auf lange ausstehende Änderungen.</summary>
    internal async Task MaintainAsync()
    {
        ReportLicense(null);
        // Änderungen, die länger als eingestellt nicht hochgeladen werden können: ein Hinweis, bis sie es wieder sind (0 = aus).
        var minutes = _config?.Machine.PendingNotifyMinutes ?? 0;
        var waiting = minutes == 0 ? 0 : (_uploads?.Pending() ?? []).Count(p => DateTime.UtcNow - p.SinceUtc > TimeSpan.FromMinutes(minutes));
        if (waiting > 0 && !_pendingNoticed)
            _notices.Add(NoticeKind.UploadProblem, "LorvaLin.Drive – Änderungen nicht hochgeladen",
                $"{waiting} Änderung(en) konnten seit mehr als {minutes} Minuten nicht hochgeladen werden. Sie bleiben gespeichert; LorvaLin.Drive versucht es weiter.");
        _pendingNoticed = waiting > 0;
        await RetryFailedAsync().ConfigureAwait(false);
        if (_watchingConnection && ConnectionRules.IsComplete(_loader.Load().Machine))
        {
            _watchingConnection = false;
            await RestartAsync("Verbindung eingerichtet", updateEmbeddedCredentials: false).ConfigureAwait(false);
        }
        if (_deferredSwitch) await RestartAsync("Zurückgestellte Umstellung", updateEmbeddedCredentials: false).ConfigureAwait(false);
    }

    /// <summary>Die Datenschnittstelle der Sitzung: ein Befehl, eine Antwort.</summary>
    internal async Task<AgentResponse> HandleAsync(AgentRequest request)
    {
        switch (request.Command)
        {
            case AgentCommand.Ping:
            case AgentCommand.Subscribe:
                return new AgentResponse(true, null, ComposeStatus(detail: false));
            case AgentCommand.GetStatus:
                return new AgentResponse(true, null, ComposeStatus(request.Detail));
            case AgentCommand.ReloadConfiguration:
                _ = Task.Run(() => RestartAsync("Konfiguration neu laden", updateEmbeddedCredentials: false));
                return new AgentResponse(true);
            case AgentCommand.LoginCompleted:
                _ = Task.Run(() => RestartAsync("Anmeldung abgeschlossen", updateEmbeddedCredentials: true));
                return new AgentResponse(true);
            case AgentCommand.Shutdown:
                _log?.Info(LogCategory.AgentLifecycle, "Beenden", "Beenden über die Datenschnittstelle angefordert.");
                _shutdown.TrySetResult();
                return new AgentResponse(true);
            case AgentCommand.FlushUploads:
                if (_uploads is null) return QueueNotReady;
                _uploads.FlushNow();
                return new AgentResponse(true);
            case AgentCommand.UiReport:
                UiReport(request.Text);
                return new AgentResponse(true);
            case AgentCommand.UiExit:
                _tray?.UserExited();
                return new AgentResponse(true);
            case AgentCommand.GetCache:
                return new AgentResponse(true)
                {
                    Cache = await BuildCachePageAsync(request.Cache ?? new CacheQueryDto(null, null, false, 0, 500)).ConfigureAwait(false)
                };
            case AgentCommand.ClearReadCache:
                return await ClearReadCacheAsync().ConfigureAwait(false);
            case AgentCommand.ResetCredentials:
                var removed = _tokens is null ? MsalTokenProvider.DeleteCacheFiles() : await _tokens.ResetCredentialsAsync().ConfigureAwait(false);
                _log?.Info(LogCategory.Authentication, "Anmeldedaten zurücksetzen", $"{removed.Count} Token-Cache-Datei(en) gelöscht; die nächste Anmeldung erfolgt neu.");
                _ = Task.Run(() => RestartAsync("Anmeldedaten zurückgesetzt", updateEmbeddedCredentials: false));
                return new AgentResponse(true) { Text = $"{removed.Count} Datei(en) entfernt." };
            case AgentCommand.RefreshMappings:
                return new AgentResponse(true) { Text = await RefreshMappingsAsync(request.Text, "manuell").ConfigureAwait(false) };
            case AgentCommand.RemoveMarkedMappings:
                return new AgentResponse(true) { Text = await RemoveMarkedMappingsAsync(request.Text).ConfigureAwait(false) };
            case AgentCommand.GetStuckUploads:
                if (_uploads is null) return QueueNotReady;
                // Die Zeilen der Konfigurations-App (StuckRow): der Grund als Text.
                return new AgentResponse(true) { Text = JsonSerializer.Serialize(_uploads.Stuck().Select(u => new { u.Id, u.DriveLetter, u.LocalPath, u.Operation,
                    u.Bytes, u.SinceUtc, u.Attempts, u.Error, Reason = StuckReasons.Text(u.Reason), u.Host, u.HasContent }), AdminJson) };
            case AgentCommand.StuckAction:
                return StuckAction(request.Text);
            case AgentCommand.SetEditionWritable:
                return SetEditionWritable(request.Text ?? "");
            default:
                // Die Admin-Befehle gehören auf den Admin-Kanal.
                return new AgentResponse(false, $"„{request.Command}“ wird auf dieser Datenschnittstelle nicht angenommen.");
        }
    }

    /// <summary>Der Admin-Kanal (erhöhte Administratoren, AdminKit und Kommandozeile): Status, Not-Aus hängender
    /// Uploads über die Quarantäne, Re-Import, verwaiste Uploads und die Update-Bereitschaft.</summary>
    internal async Task<AgentResponse> HandleAdminAsync(AgentRequest request)
    {
        switch (request.Command)
        {
            case AgentCommand.AdminPing:
                return new AgentResponse(true);
            case AgentCommand.AdminStatus:
                var status = ComposeStatus(detail: false);
                var drives = status.Drives.Count == 0 ? "keine" : string.Join(", ", status.Drives.Select(d => $"{d.Letter}: {d.State}"));
                return new AgentResponse(true)
                {
                    Text = $"{status.Upn ?? "nicht angemeldet"}, {status.State}, Laufwerke: {drives}; {status.PendingUploadCount} ungesendete Änderung(en), {_uploads?.Stuck().Count ?? 0} hängend",
                };
            case AgentCommand.AdminPrepareUpdate:
                return PrepareUpdate(request);
        }
        if (_uploads is null) return QueueNotReady;
        switch (request.Command)
        {
            case AgentCommand.AdminReimport:
                return AdminAnswer(_uploads.ReimportQuarantine(request.Text ?? ""));
            case AgentCommand.AdminImportOrphans:
                var share = string.IsNullOrWhiteSpace(request.Text) ? _config?.Machine.OrphanShare : request.Text;
                return AdminAnswer(string.IsNullOrWhiteSpace(share) || _paths is null
                    ? AdminResult.Fail("Keine Freigabe für verwaiste Uploads angegeben oder eingestellt.")
                    : _uploads.ImportOrphans(share, _paths.Sid));
            case AgentCommand.AdminStopPreview:
            case AgentCommand.AdminEmergencyStop:
                StopRequestDto? dto;
                try { dto = JsonSerializer.Deserialize<StopRequestDto>(request.Text ?? "", IpcJson.Options); }
                catch (JsonException ex) { return new AgentResponse(false, "Ungültige Anfrage: " + ex.Message); }
                if (dto is null) return new AgentResponse(false, "Ungültige Anfrage.");
                var scope = new StopScope { Ids = dto.Ids, DriveLetter = dto.DriveLetter, DriveId = dto.DriveId, All = dto.All, OnlyStuck = dto.OnlyStuck };
                if (request.Command == AgentCommand.AdminStopPreview)
                    return new AgentResponse(true) { Text = JsonSerializer.Serialize(_uploads.PreviewStop(scope, dto.WithPaths), AdminJson) };
                if (_config?.Machine.EmergencyStopAllowed != true)
                    return AdminAnswer(AdminResult.Fail("Der Not-Aus ist auf diesem Computer nicht freigegeben (Computerrichtlinie „Not-Aus erlauben“)."));
                var quarantine = !string.IsNullOrWhiteSpace(dto.QuarantineRoot) ? dto.QuarantineRoot
                    : !string.IsNullOrWhiteSpace(_config.Machine.QuarantineRoot) ? _config.Machine.QuarantineRoot : _paths?.BackupDirectory;
                if (quarantine is null) return AdminAnswer(AdminResult.Fail("Kein Ziel für die Quarantäne angegeben oder eingestellt."));
                return AdminAnswer(await _uploads.EmergencyStopAsync(scope, dto.ConfirmedCount, dto.Reason ?? "", quarantine,
                    request.CallerSid ?? "", _sessionId, dto.DiscardWithoutQuarantine).ConfigureAwait(false));
            default:
                return new AgentResponse(false, $"„{request.Command}“ wird auf dem Admin-Kanal nicht angenommen.");
        }
    }

    private static AgentResponse QueueNotReady => new(false, "Die Upload-Warteschlange ist noch nicht bereit.");

    private static AgentResponse AdminAnswer(AdminResult result) => new(true) { Text = JsonSerializer.Serialize(result, AdminJson) };

    /// <summary>Der Status als Strom: bei jeder Änderung eine Antwort, bis der Client trennt.</summary>
    internal async Task SubscribeAsync(Func<AgentResponse, Task> push, CancellationToken ct)
    {
        string? last = null;
        while (!ct.IsCancellationRequested && !_shutdown.Task.IsCompleted)
        {
            var status = ComposeStatus(detail: true);
            var json = JsonSerializer.Serialize(status, IpcJson.Options);
            if (json != last)
            {
                await push(new AgentResponse(true, null, status)).ConfigureAwait(false);
                last = json;
            }
            await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(1), ct), _shutdown.Task).ConfigureAwait(false);
        }
    }

    /// <summary>Eine Meldung des Tray-Programms oder der Konfigurations-App: „Schwere|Vorgang|Text“.</summary>
    private void UiReport(string? text)
    {
        var parts = (text ?? "").Split('|', 3);
        if (parts.Length < 3) return;
        _log?.Write(new LogEntry
        {
            Category = LogCategory.AgentLifecycle,
            Severity = Enum.TryParse<LogSeverity>(parts[0], true, out var severity) ? severity : LogSeverity.Info,
            Operation = parts[1], Result = "Oberfläche", Message = parts[2],
        });
    }

    /// <summary>Aktionen der Konfigurations-App auf einen hängenden Upload; Antwort „OK“ oder der Grund.</summary>
    private AgentResponse StuckAction(string? text)
    {
        if (_uploads is null) return QueueNotReady;
        StuckActionDto? dto;
        try { dto = JsonSerializer.Deserialize<StuckActionDto>(text ?? "", AdminJson); }
        catch (JsonException ex) { return new AgentResponse(false, "Ungültige Anfrage: " + ex.Message); }
        var id = dto?.Id ?? "";
        var value = dto?.Value ?? "";
        string? error = dto?.Action switch
        {
            "retry" => _uploads.RetryStuck(id) ? null : "Der Eintrag wurde nicht gefunden.",
            "rename" => _uploads.RenameStuck(id, value),
            "copyto" => _uploads.CopyStuckTo(id, value),
            "swapout" when _paths is not null => _uploads.EmergencyStopAsync(new StopScope { Ids = [id] }, 1, "Vom Benutzer ausgelagert",
                    string.IsNullOrWhiteSpace(_config?.Machine.QuarantineRoot) ? _paths.BackupDirectory : _config.Machine.QuarantineRoot,
                    _paths.Sid, _sessionId).GetAwaiter().GetResult() is { Ok: false } swap ? swap.Error : null,
            "reimport" => _uploads.ReimportQuarantine(value) is { Ok: false } again ? again.Error : null,
            _ => "Unbekannte Aktion: " + dto?.Action,
        };
        _log?.Info(LogCategory.Upload, "Hängender Upload", $"{dto?.Action} {id}: {error ?? "OK"}");
        return new AgentResponse(true) { Text = error ?? "OK" };
    }

    /// <summary>Fehlerzustand setzen und melden.</summary>
    private void Fail(string message, int eventId, Guid? corr = null)
    {
        _state = AgentState.Error;
        _message = message;
        _eventLog.Write(eventId, LogSeverity.Error, message);
        _log?.Write(new LogEntry
        {
            Category = LogCategory.AgentLifecycle, Severity = LogSeverity.Error, Operation = "Start", Result = "Fehler",
            Message = message, ErrorCode = eventId.ToString(CultureInfo.InvariantCulture), CorrelationId = corr,
        });
    }

    private void InvalidateLicense() => _license?.Invalidate();

    /// <summary>Der Lizenzstand; scheitert die Prüfung, gilt ein Stand, der keine neuen Änderungen erlaubt.</summary>
    private LicenseState SafeLicense()
    {
        try
        {
            _license ??= new DriveLicenseService(_licenseOptions);
            return _license.Current(_tokens?.Subject);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _licenseError = "Die Lizenz konnte nicht geprüft werden: " + ex.Message;
            return new LicenseState(LicenseStatus.Invalid, _tokens?.Subject!, [], null,
                "Die Lizenz konnte nicht geprüft werden; bis zur nächsten gelungenen Prüfung sind neue Änderungen gesperrt.");
        }
    }

    /// <summary>Die Laufwerke, die auf diesem Gerät schon eingebunden waren (bleiben auch ohne Lizenz zugänglich).</summary>
    private IReadOnlySet<string> LicensedDrives()
    {
        try
        {
            var file = _layout is null ? null : Path.Combine(_layout.ProfileRoot, LicensedDrivesFile);
            return file is not null && File.Exists(file)
                ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void RememberLicensedDrives(IEnumerable<string> configKeys)
    {
        if (_layout is null || _readOnly) return;
        var known = new HashSet<string>(LicensedDrives(), StringComparer.OrdinalIgnoreCase);
        if (!configKeys.Select(LorvaLin.Drive.Core.Licensing.LicensedDrives.Identity).Aggregate(false, (added, id) => known.Add(id) || added)) return;
        try { File.WriteAllLines(Path.Combine(_layout.ProfileRoot, LicensedDrivesFile), known.Order(StringComparer.OrdinalIgnoreCase)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.Warn(LogCategory.AgentLifecycle, "Lizenz", "Die bekannten Laufwerke konnten nicht gespeichert werden: " + ex.Message);
        }
    }

    private static bool EnsureUserDirectory(string path, out string? error)
    {
        try
        {
            Directory.CreateDirectory(path);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            error = ex.Message;
            return false;
        }
    }

    private void CheckPreviousRun(Guid corr) =>
        Ops.Write(OperationsEvent.SessionStart, LogSeverity.Info, $"Agent {ProductInfo.Version} gestartet, Sitzung {_sessionId}, PID {Environment.ProcessId}.");

    /// <summary>Markierungen des vorigen Laufs im Profil: ein Lauf ohne reguläres Ende, eine abgebrochene Abmeldung.</summary>
    private void CheckProfileMarkers(Guid corr)
    {
        if (File.Exists(ProfileRunMarker))
        {
            const string text = "Der vorige Lauf des Agents wurde nicht regulär beendet; ungesendete Änderungen aus dem Journal werden jetzt hochgeladen.";
            _log?.Warn(LogCategory.AgentLifecycle, "Vorheriger Lauf", text, corr);
            Ops.Write(OperationsEvent.UncleanEnd, LogSeverity.Warning, text);
        }
        if (File.Exists(LogoffMarker))
        {
            const string text = "Die letzte Abmeldung endete, bevor alle Änderungen hochgeladen waren; der Rest wird jetzt hochgeladen.";
            _log?.Warn(LogCategory.AgentLifecycle, "Abmeldung", text, corr);
            Ops.Write(OperationsEvent.LogoffDelayed, LogSeverity.Warning, text);
            TryDelete(LogoffMarker);
        }
        try
        {
            Directory.CreateDirectory(_layout!.ProfileRoot);
            File.WriteAllText(ProfileRunMarker, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) + ", Host " + _probe.MachineName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void ReportWriteLock(Guid corr)
    {
        if (_writeLock is null) return;
        if (!_writeLock.IsOwner)
        {
            const string text = "LorvaLin.Drive schreibt bereits in einer anderen Sitzung dieses Kontos. Die Laufwerke sind hier nur lesbar, bis die andere Sitzung endet.";
            _log?.Warn(LogCategory.AgentLifecycle, "Schreibsperre", text, corr);
            _eventLog.Write(EventIds.SessionReadOnly, LogSeverity.Warning, text);
            _notices.Add(NoticeKind.Info, "LorvaLin.Drive – nur lesend", text, correlation: corr);
        }
        else if (_writeLock.Problem is { } problem)
        {
            _log?.Warn(LogCategory.AgentLifecycle, "Schreibsperre", problem, corr);
            _eventLog.Write(EventIds.WriteLockUnavailable, LogSeverity.Warning, problem);
        }
        else if (_writeLock.WasAbandoned)
        {
            _log?.Info(LogCategory.AgentLifecycle, "Schreibsperre", "Der vorige Inhaber der Schreibsperre wurde ohne Freigabe beendet.", corr);
        }
    }

    /// <summary>Die Schreibsperre ist frei geworden: neu aufbauen, diesmal mit Schreibrecht.</summary>
    private async Task SwitchToWriteModeAsync()
    {
        const string text = "Die andere Sitzung dieses Kontos ist beendet; LorvaLin.Drive schreibt jetzt in dieser Sitzung.";
        _log?.Info(LogCategory.AgentLifecycle, "Schreibsperre", text);
        _eventLog.Write(EventIds.SessionWriteResumed, LogSeverity.Info, text);
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopSessionsCoreAsync(_ => true).ConfigureAwait(false);
            _services = null;
            _layout = null;
        }
        finally { _lifecycle.Release(); }
        await RestartAsync("Schreibrecht übernommen", updateEmbeddedCredentials: false).ConfigureAwait(false);
    }

    /// <summary>CBFS-Treiberstatus: −1 Schlüssel abgewiesen, 0 nicht installiert, sonst installiert.</summary>
    private static int DriverStatus()
    {
        try
        {
            using var cbfs = CbfsLicensing.Create();
            return cbfs.GetDriverStatus(ProductInfo.CbfsProductGuid, CbfsModuleDriver);
        }
        catch (Exception ex) when (CbfsRuntimeKey.IsLicenseError(ex))
        {
            CbfsRuntimeKey.ReportRejected();
            return -1;
        }
    }

    /// <summary>Ohne Client- und Tenant-ID: die Laufschleife prüft regelmäßig, ob die Verbindung eingerichtet ist.</summary>
    private void WatchConnection() => _watchingConnection = true;

    private Task RestartAsync(string reason, bool updateEmbeddedCredentials)
    {
        if (_shutdown.Task.IsCompleted) return Task.CompletedTask;
        // Nach einer Anmeldung im Tray das neue Token aus dem Cache holen.
        if (updateEmbeddedCredentials) _tokens?.RefreshOnNextRequest();
        return StartAsync(reason);
    }

    /// <summary>Laufwerke, die auf einen neuen Versuch warten, neu anlegen und starten.</summary>
    private async Task RetryFailedAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var session in _sessions.Where(s => s.NeedsRetry && _factories.ContainsKey(s)).ToList())
            {
                var factory = _factories[session];
                await StopSessionsCoreAsync(s => s == session).ConfigureAwait(false);
                var again = factory();
                _factories[again] = factory;
                _sessions.Add(again);
                await again.StartAsync().ConfigureAwait(false);
            }
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>Hängt die gewählten Laufwerke aus (der Aufrufer hält <c>_lifecycle</c>).</summary>
    private async Task StopSessionsCoreAsync(Func<IMountSession, bool> which)
    {
        foreach (var session in _sessions.Where(which).ToList())
        {
            _sessions.Remove(session);
            _factories.Remove(session);
            try { await session.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log?.Warn(LogCategory.Mount, "Laufwerk aushängen", $"Laufwerk {session.Letter}: {ex.Message}");
            }
        }
    }

    private async Task<bool> TrySilentLoginAsync(Guid corr)
    {
        try
        {
            await _tokens!.GetAccessTokenAsync(MsalTokenProvider.GraphResource, CancellationToken.None).ConfigureAwait(false);
            if (_tokens.Upn is { } upn) _log?.SetUpn(upn);
            InvalidateLicense();
            return true;
        }
        catch (RemoteException ex) when (ex.Kind == RemoteErrorKind.LoginRequired)
        {
            _state = AgentState.LoginRequired;
            _message = "Bitte einmalig anmelden: Rechtsklick auf das LorvaLin.Drive-Symbol › Anmelden.";
            _log?.Info(LogCategory.Authentication, "Anmeldung", ex.Message, corr);
            _eventLog.Write(EventIds.InteractiveLoginRequired, LogSeverity.Warning, _message);
            return false;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _state = AgentState.Error;
            _message = "Anmeldung bei Microsoft 365 nicht möglich: " + ex.Message;
            _log?.Warn(LogCategory.Authentication, "Anmeldung", _message, corr);
            _eventLog.Write(EventIds.AuthenticationFailed, LogSeverity.Warning, _message);
            return false;
        }
    }

    /// <summary>Die Übertragungs-Engine mit den Werten der Einstellungen.</summary>
    private TransferEngine CreateTransfer(MachineSettings m, Guid corr)
    {
        var windows = TimeWindow.ParseList(m.BandwidthWindows, out var errors);
        foreach (var error in errors) _log?.Warn(LogCategory.Configuration, "Bandbreitenfenster", error, corr);
        _transferKey = TransferKey(m);
        return new TransferEngine(new TransferOptions
        {
            SmallFileThreshold = m.SmallFileThresholdKB * 1024L,
            ChunkSize = m.UploadChunkKB * 1024,
            MaxSessionParallel = m.UploadParallelPerSession,
            MaxServerParallel = m.UploadParallelPerServer,
            UploadLimitKBps = m.UploadLimitKBps,
            DownloadLimitKBps = m.DownloadLimitKBps,
            LimitWindows = windows,
        }, warn: w => _log?.Warn(LogCategory.Upload, "Übertragung", w, corr));
    }

    /// <summary>Die laufenden Einstellungen mit den Übertragungswerten der neuen Engine.</summary>
    private static MachineSettings WithTransferValues(MachineSettings running, MachineSettings m) => running with
    {
        UploadParallelPerSession = m.UploadParallelPerSession, UploadParallelPerServer = m.UploadParallelPerServer,
        SmallFileThresholdKB = m.SmallFileThresholdKB, UploadChunkKB = m.UploadChunkKB,
        UploadLimitKBps = m.UploadLimitKBps, DownloadLimitKBps = m.DownloadLimitKBps, BandwidthWindows = m.BandwidthWindows,
    };

    private static string TransferKey(MachineSettings m) =>
        $"{m.UploadParallelPerSession}|{m.UploadParallelPerServer}|{m.SmallFileThresholdKB}|{m.UploadChunkKB}|{m.UploadLimitKBps}|{m.DownloadLimitKBps}|{m.BandwidthWindows}";

    /// <summary>SharePoint drosselt: die Engine hält an, das Statusfenster zeigt „Drosselung“.</summary>
    private void OnThrottle(TimeSpan? retryAfter)
    {
        _transfer?.Scheduler.ReportThrottle(retryAfter);
        _activity?.Write(new LogEntry
        {
            Category = LogCategory.Throttling, Severity = LogSeverity.Warning, Operation = "Drosselung",
            Result = retryAfter is { } wait ? $"Retry-After {wait.TotalSeconds:N0} s" : "Ohne Retry-After",
            Message = "SharePoint drosselt die Anfragen; sie werden verzögert wiederholt.",
        });
    }

    /// <summary>Geänderte Einstellungen, die erst nach einem Neustart des Agents gelten.</summary>
    private void ReportPendingRestart(Guid corr)
    {
        var pending = _running is null || _config is null ? [] : SettingCatalog.PendingRestart(_running, _config.Machine).Select(d => d.Label).ToList();
        if (pending.Count > 0 && !pending.SequenceEqual(_restartPending ?? []))
            _log?.Info(LogCategory.Configuration, "Neustart nötig", $"Erst nach dem nächsten Start des Agents wirksam: {string.Join(", ", pending)}.", corr);
        _restartPending = pending;
    }

    private void ReportJournalAudit(Guid corr)
    {
        var audit = _uploads!.Audit();
        if (audit.Clean)
        {
            Ops.Write(OperationsEvent.JournalCheckOk, LogSeverity.Info, $"Journal geprüft: {audit.PendingCount} ausstehende Änderung(en).", audit.PendingCount, audit.PendingBytes);
            return;
        }
        var text = $"Journal geprüft: {audit.MissingCount} Einträge ohne Inhalt ({audit.MissingBytes:N0} Bytes), {audit.OrphanCount} Inhalte ohne Eintrag ({audit.OrphanBytes:N0} Bytes).";
        _log?.Warn(LogCategory.Journal, "Journal prüfen", text, corr);
        if (audit.MissingCount > 0) Ops.Write(OperationsEvent.JournalEntriesWithoutContent, LogSeverity.Warning, text, audit.MissingCount, audit.MissingBytes);
        if (audit.OrphanCount > 0) Ops.Write(OperationsEvent.JournalContentWithoutEntry, LogSeverity.Warning, text, audit.OrphanCount, audit.OrphanBytes);
    }

    /// <summary>Verwaiste Uploads dieses Kontos aus der eingestellten Freigabe übernehmen.</summary>
    private void ImportOrphansAtStart(MachineSettings m, Guid corr)
    {
        if (string.IsNullOrWhiteSpace(m.OrphanShare) || _readOnly || _paths is null) return;
        var result = _uploads!.ImportOrphans(m.OrphanShare, _paths.Sid);
        if (!result.Ok) _log?.Warn(LogCategory.Upload, "Verwaiste Uploads übernehmen", result.Error ?? "", corr);
        else if (result.Count > 0) _log?.Info(LogCategory.Upload, "Verwaiste Uploads übernehmen", $"{result.Count} Änderung(en) ({result.Bytes:N0} Bytes) aus {m.OrphanShare} übernommen.", corr);
    }

    /// <summary>Speicher-Schutz (Reserve, Budget, Bremse) und Kontingente für die Laufwerke und den Read-Cache.</summary>
    internal void ConfigureCapacity(MachineSettings m, StorageLayout layout)
    {
        var settings = CapacitySettings.From(m.CacheBudgetGB, m.CacheBudgetPercent, m.ReservePercent, m.ReserveMinGB, m.MaxUnsentGB,
            m.BrakeHighPercent, m.BrakeLowPercent, m.MassCopyMode, m.MassCopyGB, m.MassCopyFiles, m.MassCopyMinutes,
            _volume.TotalBytes(layout.HostUnsentDirectory));
        if (_services!.Capacity is { } guard)
        {
            guard.Settings = settings;
            return;
        }
        // Ungesendet ist, was die Warteschlange noch hochladen muss; das Profil nimmt bis zu seiner Grenze auf, der Rest geht auf den Host.
        _capacity = _services.Capacity = _services.Cache.Capacity = new CapacityGuard(settings, () => _uploads?.Uploadable().Bytes ?? 0, _volume, layout.HostUnsentDirectory,
            () => _staging?.ProfileDirectory is null ? 0 : _staging.ProfileLimitBytes - _staging.CachedProfileUsage(),
            () => SafeLicense().Has(Feature.Migration, DateTimeOffset.UtcNow), Ops, _notices, _services.Log);
        _services.Quota = new QuotaCache(_services.Remote);
    }

    /// <summary>Ob der OneDrive-Client in dieser Sitzung ein Geschäftskonto synchronisiert.</summary>
    private (bool Configured, string? Account) DetectSyncClient(OneDriveSettings settings, Guid corr)
    {
        const string accounts = @"Software\Microsoft\OneDrive\Accounts";
        foreach (var name in _registry.GetSubKeyNames(SettingsHive.CurrentUser, accounts).Where(n => n.StartsWith("Business", StringComparison.OrdinalIgnoreCase)))
        {
            if (_registry.GetValue(SettingsHive.CurrentUser, accounts + "\\" + name, "UserFolder") is not string { Length: > 0 }) continue;
            var account = _registry.GetValue(SettingsHive.CurrentUser, accounts + "\\" + name, "UserEmail") as string;
            _log?.Info(LogCategory.OneDrive, "OneDrive-Client", $"Der OneDrive-Client synchronisiert in dieser Sitzung ein Geschäftskonto ({settings.SyncClientMode}).", corr);
            return (true, account);
        }
        return (false, null);
    }

    /// <summary>Wo Journal und ungesendete Inhalte liegen, und was daran riskant ist.</summary>
    private void ReportStorage(MachineSettings m, Guid corr)
    {
        if (_layout is null || _storage is null) return;
        _log?.Info(LogCategory.Storage, "Speicherort", $"Journal und ungesendete Inhalte: {_layout.ProfileRoot} ({_layout.Mode}{(_layout.Note is null ? "" : ", " + _layout.Note)}); Überlauf: {_layout.HostUnsentDirectory}, höchstens {m.UnsentProfileMaxMB} MB im Profil.", corr);
        if (_storage.ProfileOnNetwork) Ops.Write(OperationsEvent.JournalOnNetworkShare, LogSeverity.Warning, "Das Profil liegt auf einer Netzwerkfreigabe; Journal und ungesendete Inhalte liegen deshalb auf diesem Rechner.");
        if (!_storage.ProfilePersistent) Ops.Write(OperationsEvent.UnsentOnNonPersistentProfile, LogSeverity.Warning, $"Das Profil wird bei der Abmeldung verworfen ({_storage.Profile}); ungesendete Inhalte liegen deshalb auf diesem Rechner.");
        if (_storage.ExcludedByRedirections) Ops.Write(OperationsEvent.ExcludedFromContainer, LogSeverity.Warning, $"Der Datenordner ist vom Profilcontainer ausgenommen ({_storage.ExclusionRule}).");
        if (!_storage.ProfileWritable) Ops.Write(OperationsEvent.ProfileReadOnly, LogSeverity.Warning, "Das Profil ist nicht beschreibbar.");
    }

    /// <summary>Abmeldung oder Update: offene Uploads innerhalb der eingestellten Frist fertig hochladen.</summary>
    internal LogoffCoordinator Logoff() => new(
        () => _uploads?.Uploadable() ?? (0, 0L),
        () => _uploadRate.BytesPerSecond,
        DrainAsync,
        TimeSpan.FromSeconds(_config?.Machine.LogoffUploadSeconds ?? 0));

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Die Laufwerke mit ihrem Zustand zum selben Zeitpunkt.</summary>
    private List<(IMountSession Session, DriveStatus Status)> Snapshot()
    {
        List<IMountSession> sessions;
        try { sessions = _sessions.ToList(); }
        catch (InvalidOperationException) { sessions = []; }
        return sessions.Select(s => (s, s.Status)).ToList();
    }

    private static List<TeamEntryDto> TeamEntries(IReadOnlyList<TeamOverview> teams) => teams.SelectMany(t =>
        new[] { new TeamEntryDto(t.TeamName, t.Archived ? "Archiviertes Team" : "Team", EntryStateText(t.State, t.ReadOnly), t.FolderName, t.Reason, t.GroupId, false) }
            .Concat(t.Channels.Select(c => new TeamEntryDto(c.Name,
                c.Kind switch { ChannelKind.Private => "Privater Kanal", ChannelKind.Shared => "Freigegebener Kanal", _ => "Kanal" },
                EntryStateText(c.State, t.ReadOnly), c.FolderName, c.Reason, t.GroupId, true)))).ToList();

    private static List<TeamEntryDto> CollectionEntries(IReadOnlyList<CollectionEntryOverview> entries) => entries.Select(e =>
        new TeamEntryDto(e.Name, e.Kind, EntryStateText(e.State, false), e.FolderName, e.Reason ?? "", e.Key, e.IsChild)).ToList();

    private static string EntryStateText(TeamEntryState state, bool readOnly) => state switch
    {
        TeamEntryState.Shown => readOnly ? "Angezeigt (schreibgeschützt)" : "Angezeigt",
        TeamEntryState.Filtered => "Gefiltert",
        TeamEntryState.HiddenArchived => "Ausgeblendet",
        TeamEntryState.Error => "Fehler",
        TeamEntryState.Duplicate => "Doppelt",
        TeamEntryState.OverLimit => "Über der Grenze",
        _ => "Unbekannt",
    };

    /// <summary>Eine geänderte Konfigurationsdatei lädt die Konfiguration neu (gesammelt nach 2 Sekunden Ruhe).</summary>
    private void WatchConfiguration()
    {
        _reloadTimer = new Timer(_ => _ = RestartAsync("Konfigurationsdatei geändert", updateEmbeddedCredentials: false));
        var files = _devConfigPath is not null
            ? new[] { _devConfigPath }
            : new[] { ConfigurationLoader.DefaultConfigJsonPath, ConfigurationLoader.DefaultUserConfigJsonPath };
        foreach (var file in files)
        {
            var directory = Path.GetDirectoryName(file);
            if (directory is null || !Directory.Exists(directory)) continue;
            var watcher = new FileSystemWatcher(directory, Path.GetFileName(file))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
            };
            FileSystemEventHandler changed = (_, _) => _reloadTimer.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.Deleted += changed;
            watcher.Renamed += (_, _) => _reloadTimer.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
            watcher.EnableRaisingEvents = true;
            _configWatchers.Add(watcher);
        }
    }

    public void Dispose()
    {
        _reloadTimer?.Dispose();
        _rateTimer?.Dispose();
        foreach (var watcher in _configWatchers) watcher.Dispose();
        foreach (var session in _sessions.ToList())
        {
            try { session.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
        _sessions.Clear();
        _perf?.Dispose();
        _uploads?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _cache?.Dispose();
        _remote?.Dispose();
        _transfer?.Dispose();
        _license?.Dispose();
        _writeLock?.Dispose();
        (_ops as IDisposable)?.Dispose();
        _log?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _lifecycle.Dispose();
    }
}
