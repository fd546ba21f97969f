/*
 * Assembles the data behind the management window's activity, cache and settings views and feeds
 * the performance service its gauges. BuildActivity merges live transfers, recent operations,
 * five-minute throughput and the upload backlog. WithConnectionState relabels in-flight backlog
 * items while the connection is troubled. BuildCachePageAsync pages the read-cache listing and
 * tags each entry with a drive label and an upload state, and ClearReadCacheAsync evicts cached
 * copies and reports the space freed. StartPerformance creates the performance service once and
 * only pushes new settings afterwards, with PerfGauges as its snapshot callback. Most members fall
 * back to empty or zero results when a service is not yet available.
 */
using System.Globalization;
using LorvaLin.Drive.Agent.Performance;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Telemetry;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.FileSystem.Write;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.SharePoint;
using LorvaLin.Drive.Logging;

namespace LorvaLin.Drive.Agent;

/// <summary>
/// Verbindet alle Dienste: Konfiguration laden, Authentifizierung, Mount-Sitzungen,
/// IPC-Server, Konfigurationsänderungen.
/// </summary>
internal sealed partial class AgentHost : IDisposable
{
    private ActivityDto BuildActivity()
    {
        var transfers = _activity?.Transfers() ?? Array.Empty<TransferInfo>();
        // Upload paths are collected with a case-insensitive comparer, so paths differing only in
        // letter case count as one when they are handed to Backlog.
        var transferPaths = transfers.Where(t => t.Upload).Select(t => t.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Without an activity tracker, all four throughput figures are zero.
        var (upB, upN, dwB, dwN) = _activity?.Throughput() ?? (0L, 0, 0L, 0);
        // The backlog is sorted oldest first and cut to 500 entries, so with 800 waiting items the
        // 300 newest are not sent.
        return new ActivityDto
        {
            Transfers = transfers.Select(t => new TransferDto(t.Path, t.Drive,
                t.Upload ? "Upload" : "Download", t.Size, t.Done, t.BytesPerSecond, t.StartedUtc)).ToList(),
            Recent = (_activity?.Recent() ?? Array.Empty<CompletedOperation>()).Select(o =>
                new OperationDto(o.TimeUtc, o.Path, o.Operation, o.Result, o.Version,
                                 o.DurationMs, o.CorrelationId, o.IsError)).ToList(),
            UploadedBytes5Min = upB, UploadedFiles5Min = upN,
            DownloadedBytes5Min = dwB, DownloadedFiles5Min = dwN,
            Backlog = WithConnectionState(_uploads?.Backlog(transferPaths) ?? new List<BacklogItem>())
                .OrderBy(b => b.SinceUtc).Take(500)
                .Select(b => new BacklogDto(b.LocalPath, b.Drive, b.Operation, b.Bytes, b.Reason,
                                            b.Attempts, b.SinceUtc, b.NextAttemptUtc, b.Error)).ToList(),
        };
    }

    private List<BacklogItem> WithConnectionState(List<BacklogItem> items)
    {
        // A null result means no trouble, and the list is returned unchanged.
        var trouble = _activity?.CurrentConnectionTrouble();
        if (trouble == null) return items;
        // Any trouble value other than "Drosselung" is reported as a lost connection.
        var reason = trouble == "Drosselung"
            ? "Drosselung durch SharePoint – Übertragung wird wiederholt"
            : "Keine Verbindung – Übertragung wird wiederholt";
        // Only items whose reason is "Wird übertragen" are replaced, via record copies that also
        // take the raw trouble value as ErrorKind; all other items pass through as they are.
        return items.Select(b => b.Reason == "Wird übertragen" ? b with { Reason = reason, ErrorKind = trouble } : b).ToList();
    }

    /// <summary>
    /// Baut eine Cache-Seite für das Verwaltungsfenster:
    /// Größenliste, Laufwerksaufteilung, Zielgröße, Trefferzahl und Laufwerksfreiraum.
    /// </summary>
    private async Task<CachePageDto> BuildCachePageAsync(CacheQueryDto q)
    {
        // Maximal 5.000 Zeilen je Seite an die Verwaltung; der Rest
        // bleibt im Cache, kommt aber erst über Blättern/Suchen heraus.
        const int VerwaltungsMaximum = 5000;
        if (_cache == null) return new CachePageDto();
        // The page size is clamped, so a Limit of 0 becomes 1 and 20000 becomes 5000; a negative
        // offset is raised to 0.
        var limit = Math.Clamp(q.Limit, 1, VerwaltungsMaximum);
        // Besides the page, the call returns the count of entries matching the filter and an
        // unfiltered per-drive list. Totals and the per-drive split below are summed from that
        // list: Item1 is the drive, Item2 the bytes and Item3 the file count.
        var (page, matching, all) = await _cache.ListAsync(
            q.Filter, q.Sort, q.Descending, Math.Max(0, q.Offset), limit, CancellationToken.None).ConfigureAwait(false);
        // Labels für lesbare Laufwerksnamen; pending = nicht angekommene Uploads (Ursachenspalte)
        var labels = _uploads?.DriveLabels() ?? new Dictionary<string, string>();
        // Pending keys are matched as "DriveId|ItemId", the same form built for each entry below.
        var pending = _uploads?.PendingRemoteKeys() ?? new HashSet<string>();
        // Freiraum des Laufwerks holen.
        long volumeFree = 0;
        // On failure the free space stays 0. A null path root also lands here, because
        // ArgumentNullException is an ArgumentException.
        try
        {
            var root = Path.GetPathRoot(_cache.CacheDirectory);
            volumeFree = new DriveInfo(root!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        // The Standard profile is shown when no configuration is loaded.
        var profileValues = ResourceProfileValues.For(_config?.Machine.ResourceProfile ?? ResourceProfile.Standard);
        return new CachePageDto
        {
            TotalBytes = all.Sum(d => d.Item2),
            TotalFiles = all.Sum(d => d.Item3),
            QuotaBytes = _cache.QuotaBytes,
            MatchingFiles = matching,
            VolumeFreeBytes = volumeFree,
            CacheDirectory = _cache.CacheDirectory,
            Profile = $"{ResourceProfileValues.DisplayName(profileValues.Profile)}: {profileValues.Description}",
            PerDrive = all.GroupBy(d => d.Item1).Select(g => new CacheUsageDto(g.Key, g.Sum(x => x.Item2), g.Sum(x => x.Item3)))
                .OrderByDescending(d => d.Bytes).ToList(),
            Entries = page.Select(d =>
            {
                var waiting = pending.Contains(d.DriveId + "|" + d.ItemId);
                // An open file outranks a pending upload. The final flag is set for entries that
                // are either open or waiting.
                var state = d.IsOpen ? "geöffnet" : waiting ? "wartet auf Upload" : "zwischengespeichert";
                labels.TryGetValue(d.DriveId, out var label);
                // An entry without a label, or with an empty one, shows the raw drive id instead.
                return new CacheEntryDto(d.Name, string.IsNullOrEmpty(label) ? d.DriveId : label, d.Size, d.LastAccessUtc,
                    state, d.IsOpen || waiting);
            }).ToList(),
        };
    }

    private async Task<AgentResponse> ClearReadCacheAsync()
    {
        // The request is refused before anything is touched if the cache is missing or this
        // session is read-only.
        if (_cache == null) return new AgentResponse(false, "Der Read-Cache ist noch nicht bereit.", null);
        if (_readOnly) return new AgentResponse(false,
            "LorvaLin ist in einer anderen Sitzung aktiv; der Read-Cache kann nur dort geleert werden.", null);
        // Löscht nur im Cache vorhandene Kopien; die SharePoint-Originale bleiben bestehen.
        var before = await _cache.GetSizeAsync().ConfigureAwait(false);
        // The size is measured before and after eviction, and the difference is the amount freed.
        await _cache.EnforceLimitsAsync(CancellationToken.None, true).ConfigureAwait(false);
        var after = await _cache.GetSizeAsync().ConfigureAwait(false);
        // Sizes are divided by 1048576 to give MiB; for example, 300 MiB before and 20 MiB after
        // reports 280.0 MB freed and 20.0 MB left (the separator follows the current culture).
        var message = $"Read-Cache geleert: {(before - after) / 1048576.0:N1} MB freigegeben; {after / 1048576.0:N1} MB bleiben (geöffnete Dateien). Noch nicht hochgeladene Änderungen sind nicht betroffen.";
        _log?.Info(LogCategory.CacheEviction, "Read-Cache leeren", message);
        return new AgentResponse(true, message, null);
    }

    private void StartPerformance(MachineSettings m)
    {
        var settings = new PerfSettings(m.PerfCountersEnabled, m.PerfUserNames, m.SlowOperationMs, m.StepTimingEnabled, m.SlowLogMs);
        // Repeated calls only update the settings, so the test-delay check below runs only on the
        // first start.
        if (_perf != null)
        {
            _perf.Update(settings);
            return;
        }
        // The cache-size callback yields 0 while no cache exists, and PerfGauges is passed as the
        // gauge callback.
        _perf = new PerformanceService(settings, _sessionId, Environment.UserName, PerfGauges,
            () => _cache?.GetSizeAsync() ?? Task.FromResult(0L), _activity);
        _perf.Start();
        const string TestDelaysVariable = "LORVALIN_TEST_DELAYS";
        // A non-null result from the environment value triggers a warning log entry, so an
        // artificial delay is always visible in the activity log.
        var delays = TestDelays.Load(Environment.GetEnvironmentVariable(TestDelaysVariable));
        if (delays != null)
        {
            _activity.Write(new LogEntry
            {
                Category = LogCategory.Performance,
                Severity = LogSeverity.Warning,
                Operation = "Testschalter",
                Result = "Aktiv",
                Message = $"Künstliche Verzögerung aktiv ({TestDelaysVariable}): {delays}. Nur für Tests; Agent ohne die Umgebungsvariable neu starten.",
            });
        }
    }

    private PerfGauges PerfGauges()
    {
        List<IMountSession> sessions;
        try
        {
            // Copying the sessions can throw if the collection changes mid-enumeration. That
            // snapshot then reports no mounted drives rather than failing.
            sessions = _sessions.ToList();
        }
        catch (InvalidOperationException)
        {
            sessions = new List<IMountSession>();
        }
        var mounted = sessions.Where(s => s.Status.State == DriveState.Mounted).Select(s => s.Letter).ToList();
        // Backlog is called with null here, since no active transfer paths are passed.
        var backlog = (_uploads?.Backlog(null) ?? new List<BacklogItem>())
            .Select(b => (b.Drive, b.Bytes, b.SinceUtc)).ToList();
        var transfer = _transfer;
        var transferGauges = transfer == null ? null : new TransferGauges(
            transfer.Metrics.ActiveSmall, transfer.Metrics.ActiveLarge,
            transfer.Metrics.QueuedSmall, transfer.Metrics.QueuedLarge,
            transfer.Metrics.ThrottlesPerMinute(DateTimeOffset.UtcNow),
            transfer.Metrics.ResumedUploads, transfer.Metrics.NewUploadSessions,
            transfer.BandwidthLimitActive);
        // The agent counts as online unless trouble is "Verbindung" or the agent is not Running;
        // throttling alone still counts as online.
        bool online = _activity?.CurrentConnectionTrouble() != "Verbindung" && _state == AgentState.Running;
        // The layout's read-cache directory takes precedence over the configured paths.
        var cacheDirectory = _layout?.ReadCacheDirectory ?? _paths?.CacheDirectory;
        // Capacity gauges are omitted (null) when no capacity tracker exists.
        return new PerfGauges(mounted, online, _startedUtc, cacheDirectory,
            ResourceProfileValues.For(_profile).VolumeWarningMB, backlog, transferGauges,
            _capacity == null ? null : new CapacityGauges(_capacity.UnsentBytes, _capacity.Occupancy,
                _capacity.Braking, _capacity.Rejected, _capacity.MassCopyDetected));
    }

    // Best-Effort: der Status einer Verwaltungsabfrage darf eine Benutzersitzung nie stören.
    private List<BackupDto> RecentBackups()
    {
        try
        {
            // At most 50 recent backups are requested. Any exception, or a missing upload service,
            // yields an empty list.
            return _uploads?.Journal.RecentBackups(50)
                       .Select(b => new BackupDto(b.Item1, b.Item2, b.Item3, b.Item4)).ToList()
                   ?? new List<BackupDto>();
        }
        catch (Exception)
        {
            return new List<BackupDto>();
        }
    }

    private string ConflictUserName()
    {
        var upn = _tokens?.Upn;
        // Without a token UPN, or when the UPN has no '@', the Windows user name is used.
        // Otherwise the part before the first '@' is returned, so name@domain gives name.
        if (upn == null || !upn.Contains('@')) return Environment.UserName;
        return upn.Substring(0, upn.IndexOf('@'));
    }

    private static string SettingText(SettingDefinition d, MachineSettings m)
    {
        var value = SettingCatalog.Current(d, m);
        switch (d.Kind)
        {
            case SettingKind.Toggle:
                // Only a boolean true shows as "an"; anything else, including null, shows "aus".
                return value is bool on && on ? "an" : "aus";
            case SettingKind.Choice:
                // An in-range integer index picks the choice label. Any other value is shown in
                // its invariant-culture text.
                return value is int index && index >= 0 && index < d.Choices.Count
                    ? d.Choices[index]
                    : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            case SettingKind.Number:
                // The unit, if defined, is appended after a space.
                return Convert.ToString(value, CultureInfo.InvariantCulture) + (d.Unit.Length > 0 ? " " + d.Unit : "");
            default:
                // Non-empty strings are shown as they are. Otherwise the text names the default,
                // or "Standard" if none is defined.
                return value is string text && text.Length > 0 ? text : "(leer: " + (d.DefaultText ?? "Standard") + ")";
        }
    }
}
