/*
 * Builds the status snapshot that the agent reports. Each drive's session and status become a DTO
 * with German display labels. The drive list yields an overall state and an agent state, and these
 * are combined with upload, backlog, license, notice, backup and setting data. Helpers map the
 * edition plan and active feature flags to display rows.
 */
using System.Globalization;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Agent;

internal sealed partial class AgentHost
{
    /// <summary>
    /// When detail is false, the per-drive team/entry lists and the settings list are left empty.
    /// The other data is still collected.
    /// </summary>
    private AgentStatus ComposeStatus(bool detail = true)
    {
        // AccessMode reads "LesenSchreiben" when the session already has writing enabled. It also
        // does so when a drive that is not yet mounted is configured ReadWrite and the services
        // allow writing, because && binds tighter than ||. IsMounted also counts an Offline drive
        // that needs no retry.
        var drives = Snapshot().Select(x => new DriveStatusDto
        {
            Letter = x.Status.Letter,
            DisplayName = x.Status.Label,
            Kind = x.Status.Kind,
            State = x.Status.State switch
            {
                DriveState.Pending => "Wartet",
                DriveState.Resolving => "Wird aufgelöst",
                DriveState.Syncing => "Lädt Verzeichnis",
                DriveState.Mounted => "Eingebunden",
                DriveState.Offline => "Keine Verbindung",
                DriveState.Error => "Fehler",
                DriveState.Skipped => "Nicht eingebunden",
                _ => "Ausgehängt"
            },
            Message = x.Status.Message,
            Url = x.Status.Url,
            WebUrl = x.Status.WebUrl,
            AccessMode = x.Session.WriteEnabled || x.Status.State != DriveState.Mounted &&
                x.Status.AccessMode == AccessMode.ReadWrite && (_services?.AllowWrite ?? false)
                    ? "LesenSchreiben" : "NurLesen",
            VersioningEnabled = x.Status.VersioningEnabled,
            LastSyncUtc = x.Status.LastSyncUtc,
            ItemCount = x.Status.ItemCount,
            Folders = x.Status.Folders,
            Source = x.Status.Source,
            Teams = detail
                ? (x.Status.Teams.Count > 0 ? TeamEntries(x.Status.Teams) : CollectionEntries(x.Status.Entries))
                : [],
            MarkedForRemoval = x.Status.MarkedForRemoval,
            IsMounted = x.Status.State == DriveState.Mounted ||
                (x.Status.State == DriveState.Offline && !x.Session.NeedsRetry),
            IsError = x.Status.State == DriveState.Error,
            PendingUploads = x.Session.PendingUploads,
            Hint = x.Status.Hint,
            EditionNote = EditionNoteFor(x.Session.ConfigKey),
        }).ToList();

        // With no drives, the overall state follows the agent state alone. Otherwise the first
        // matching rule wins: any error, then any offline drive, then all mounted. Offline is
        // checked before the all-mounted test, so an offline drive never reports Synchronized.
        var overall = drives.Count == 0 ? (_state == AgentState.Error ? OverallState.Error : _state == AgentState.Running ? OverallState.Synchronized : OverallState.Loading) :
            drives.Any(d => d.IsError) ? OverallState.Error :
            drives.Any(d => d.State == "Keine Verbindung") ? OverallState.NoConnection :
            drives.All(d => d.IsMounted) ? OverallState.Synchronized : OverallState.Loading;

        // A non-Running agent state is passed through unchanged. While running, Error or
        // NoConnection still counts as Running if any drive holds pending uploads. For example,
        // one offline drive with 3 pending uploads yields NoConnection plus Running.
        AgentState state = _state != AgentState.Running ? _state : overall switch
        {
            OverallState.Synchronized => AgentState.Running,
            OverallState.Loading => AgentState.Running,
            _ => drives.Any(d => d.PendingUploads > 0) ? AgentState.Running : AgentState.Error
        };
        // Without an upload queue, both the count and the byte total fall back to zero.
        var (pendingCount, pendingBytes) = _uploads?.Uploadable() ?? (0, 0L);
        var activity = BuildActivity();

        // The backlog start is the minimum over nullable timestamps, so an empty backlog yields
        // null rather than throwing. Offline backlog items are counted by the same "Keine
        // Verbindung" prefix used as the drive state label. A setting without a recorded source
        // shows "Standard".
        return new AgentStatus(state, overall, Environment.ProcessId, drives, ProductInfo.Version, _message,
            _tokens?.Upn, _config?.Machine.ClientId, _config?.Machine.TenantId, _startedUtc,
            pendingCount, pendingBytes, activity.Backlog.Select(b => (DateTime?)b.SinceUtc).Min(),
            activity.Backlog.Count(b => b.Reason.StartsWith("Keine Verbindung", StringComparison.Ordinal)), activity.Backlog.Count(b => b.Error is not null),
            activity.Transfers.Count, CacheBudgetBytes: _cache?.QuotaBytes ?? 0, UnsentBytes: _capacity?.UnsentBytes ?? 0,
            LogDatabase: _paths?.LogDatabase, BackupDirectory: _paths?.BackupDirectory,
            License: BuildLicenseDto(),
            Activity: activity,
            Performance: _perf?.Snapshot,
            Notices: _notices.Recent().Select(n => new NoticeDto(
                n.Id, n.TimeUtc, n.Kind.ToString(), n.Title, n.Message, n.Path)).ToList(),
            Uploads: (_uploads?.Pending() ?? []).Select(u => new PendingUploadDto(u.LocalPath, u.Operation, u.State, u.SinceUtc, u.Error)).ToList(),
            Backups: RecentBackups(),
            Settings: detail && _config is { } c
                ? SettingCatalog.All.Select(d => new SettingDto(d.Page, d.Label, SettingText(d, c.Machine),
                    c.Machine.Sources.GetValueOrDefault(d.Key, "Standard"))).ToList()
                : [],
            Warnings: _warnings,
            RestartPending: _restartPending);
    }

    private List<EditionDriveDto> EditionDriveDtos()
    {
        // Each edition plan entry becomes a row that keeps its counted and selectable flags and
        // its reason text.
        return _editionPlan.Select(d => new EditionDriveDto(d.Drive.Letter, d.Drive.Name, d.Drive.Identity, d.Counted, d.Selectable,
            EditionState(d), d.ReasonText)).ToList();

        // A drive that is not selectable is shown as locked whether or not it is counted.
        // Selectable drives split into mounted and not mounted by Counted.
        static string EditionState(Core.Licensing.EditionDriveDecision d) =>
            !d.Selectable ? "Gesperrt" : d.Counted ? "Eingebunden" : "NichtEingebunden";
    }

    private static List<string> FeatureTexts(IReadOnlyList<Core.Licensing.FeatureFlag> flags, DateTimeOffset now)
    {
        // Only flags active at the given time are listed. An expiry is shown as a German local
        // date one second earlier, so an expiry at local midnight displays the previous day.
        return flags.Where(f => f.IsActive(now))
            .Select(f => f.Name + (f.ExpiresUtc is { } until
                ? " bis " + until.ToLocalTime().AddSeconds(-1).ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"))
                : ""))
            .ToList();
    }
}
