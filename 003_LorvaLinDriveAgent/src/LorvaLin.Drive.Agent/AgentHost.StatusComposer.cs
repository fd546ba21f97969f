using System.Globalization;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.Ipc;

namespace LorvaLin.Drive.Agent;

internal sealed partial class AgentHost
{
    private AgentStatus ComposeStatus(bool detail = true)
    {
        var drives = Snapshot().Select(x => new DriveStatusDto
        {
            Letter = x.Status.Letter,
            DisplayName = x.Status.Label,
            Kind = x.Status.Kind,
            State = x.Status.State switch
            {
                DriveState.Waiting => "Wartet",
                DriveState.Mounting => "Wird aufgelöst",
                DriveState.LoadingTree => "Lädt Verzeichnis",
                DriveState.Mounted => "Eingebunden",
                DriveState.Unavailable => "Keine Verbindung",
                DriveState.Error => "Fehler",
                DriveState.NotMounted => "Nicht eingebunden",
                _ => "Ausgehängt"
            },
            Message = x.Status.Message,
            Url = x.Status.Url,
            WebUrl = x.Status.WebUrl,
            AccessMode = x.Session.WriteEnabled || x.Status.State != DriveState.Mounted &&
                x.Status.AccessMode == AccessMode.Editable && (_services?.AllowWrite ?? false)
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
                (x.Status.State == DriveState.Unavailable && !x.Session.NeedsRetry),
            IsError = x.Status.State == DriveState.Error,
            PendingUploads = x.Session.PendingUploads,
            Hint = x.Status.Hint,
            EditionNote = EditionNoteFor(x.Session.ConfigKey),
        }).ToList();

        var overall = drives.Count == 0 ? OverallState.Stopped :
            drives.Any(d => d.IsError) ? OverallState.Error :
            drives.Any(d => d.State == "Keine Verbindung") ? OverallState.Offline :
            drives.All(d => d.IsMounted) ? OverallState.Running : OverallState.Partial;

        AgentState state = overall switch
        {
            OverallState.Running => AgentState.Running,
            OverallState.Partial => AgentState.PartiallyRunning,
            _ => drives.Any(d => d.PendingUploads > 0) ? AgentState.Running : AgentState.Error
        };

        return new AgentStatus(state, overall, 0, drives, _conflicts.RecentByTime(200),
            _operations.LastHundred().Select(o => new OperationDto(o.TimeUtc, o.Path, o.Operation, o.Result, o.Version,
                o.DurationMs, o.CorrelationId, o.IsError)).ToList(),
            _identity, _corr, _conflicts.Count, PurgeWarnings: [], paths: _paths,
            startup: Elevation.StartupMode(_service?.Configuration.StartWithWindows ?? false),
            mountMode: Elevation.MountMode(Elevation.Role(),
                Elevation.MountUnderProfile(autoMount: _service?.Configuration.AutoMountOnLogon == true,
                                            profileDows: _service?.Configuration.ProfileDows == true)),
            skippedItems: RecentSkips(), editionDrives: EditionDrives(), editionIssue: EditionIssue(),
            features: FeatureTexts(_license?.Value.Features ?? [], DateTimeOffset.UtcNow),
            writeGate: Gate().Uploads ? WriteGateUploads.Open :
                Gate().Reason is null ? WriteGateUploads.NotYetChecked : WriteGateUploads.Refused,
            writeGateReason: Gate().Reason,
            permissions: _license?.Value.Permissions,
            licenseCheck: _license?.State,
            licenseCheckError: _license?.Error,
            testMode: _license?.Value.TestMode == true,
            lastLicenseReport: _lastReport,
            licensePath: _license?.File.Path,
            backlog: Backlog().Select(b => new BacklogDto(b.LocalPath, b.Drive, b.Operation, b.Bytes, b.Reason,
                b.Attempts, b.SinceUtc, b.NextAttemptUtc, b.Error)).ToList(),
            notices: _notices.Since(_noticeSeenThrough).Select(n => new NoticeDto(
                n.Id, n.TimeUtc, n.Kind.ToString(), n.Title, n.Message, n.Path)).ToList(),
            activeMapping: _service?.ActiveMapping,
            restartPending: _service?.RestartPending == true,
            searchNoMatch: detail ? CurrentSearchSummary(_usersInternalDrive) : [],
            statusLanguage: FileSystem.StatusFrame.Language,
            shareHost: _writeGate?.Result?.ShareHost ?? PrefixStamp.ResolveHost(),
            backupsLocked: _service?.Configuration.BackupsLocked ?? false);
    }

    private List<EditionDriveDto> EditionDrives()
    {
        return _editionDecisions.Select(d => new EditionDriveDto(d.Drive.Letter, d.Drive.Name, d.Drive.Identity, d.Counted, d.Selectable,
            EditionState(d), d.ReasonText)).ToList();

        static string EditionState(Core.Licensing.EditionDriveDecision d) =>
            !d.Selectable ? "Gesperrt" : d.Counted ? "Eingebunden" : "NichtEingebunden";
    }

    private static List<string> FeatureTexts(IReadOnlyList<Core.Licensing.FeatureFlag> flags, DateTimeOffset now)
    {
        return flags.Where(f => f.IsActive(now))
            .Select(f => f.Name + (f.ExpiresUtc is { } until
                ? " bis " + until.ToLocalTime().AddSeconds(-1).ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"))
                : ""))
            .ToList();
    }
}
