/*
 * Supplies a shared collection driver with one folder per joined team, plus optional subfolders
 * for private and shared channels. PlanAsync reads the memberships and filters them by excluded
 * group IDs, include and exclude patterns and the archived flag. It then resolves each team's
 * library and its channel folders, reusing earlier targets or cached ones before calling the
 * remote side. Report must receive a plan built by PlanAsync, because it casts State back to
 * PlanState; it builds the sorted overview and then logs through LogRefresh. _channelHint and
 * _overview, set during these steps, feed ChannelOverviews, FoldersText and Decorate, while
 * ResolveAsync and Loaded serve single folders on demand.
 */
using System.Text.RegularExpressions;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Quelle des Teams-Laufwerks: je Team, in dem der Benutzer Mitglied ist, ein Ordner mit der Bibliothek
/// des Teams und, sofern eingeschaltet, Unterordnern für private und freigegebene Kanäle.
/// </summary>
internal sealed class TeamsSource : ICollectionSource
{
    /// <summary>
    /// Hinweistext, wenn die Kanalordner an Microsoft Graph gescheitert sind (fehlendes
    /// Channel.ReadBasic.All); In einem eigenen Eintrag angezeigt, nicht je Kanal wiederholt.
    /// </summary>
    public const string ChannelPermissionHint =
        "Private und freigegebene Kanäle können nicht gelesen werden: Der App-Registrierung fehlt die " +
        "delegierte Berechtigung Channel.ReadBasic.All (ergänzen mit tools\\Update-LorvaLinDriveAppPermissions.ps1). " +
        "Alle anderen Team-Ordner funktionieren normal.";

    /// <summary>
    /// Provides the remote calls, the log writer and the journal database used for the target
    /// store.
    /// </summary>
    private readonly MountServices _services;
    /// <summary>
    /// Persistent cache of resolved targets, keyed by group ID for team libraries and by ChannelKey
    /// for channel folders; it is consulted before any remote resolve and written after each
    /// successful one.
    /// </summary>
    private readonly TeamDriveStore _driveStore;
    /// <summary>
    /// Not readonly because Apply replaces it; every property and filter reads the current value.
    /// </summary>
    private TeamsSettings _settings;
    /// <summary>
    /// Compiled from _settings; null means no include pattern, so every name passes.
    /// </summary>
    private Regex? _include;
    private Regex? _exclude;
    /// <summary>
    /// Set on every PlanAsync run; non-null only when channels are included and the channel read
    /// failed with AccessDenied for every team.
    /// </summary>
    private string? _channelHint;
    /// <summary>
    /// Problem texts logged at the previous refresh, keyed by group ID, "groupId/channel name" or
    /// "channels"; compared with the next refresh so only new or changed problems are logged as
    /// warnings and vanished ones as resolved.
    /// </summary>
    private readonly Dictionary<string, string> _reportedErrors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays empty until the first Report call, so FoldersText and Decorate report nothing before
    /// then.
    /// </summary>
    private IReadOnlyList<TeamOverview> _overview = [];

    public TeamsSource(TeamsSettings settings, MountServices services)
    {
        _settings = settings;
        _services = services;
        // Team and channel targets share one store and are kept apart only by their key form.
        _driveStore = new TeamDriveStore(services.JournalDatabase);
        (_include, _exclude) = Patterns(settings);
        // Every user-facing and log text of the shared driver comes from here, so they all name
        // this source.
        Texts = new CollectionTexts
        {
            Kind = "Teams-Automatik",
            DriveNoun = "Teams-Laufwerk",
            StatusUrl = "/me/joinedTeams",
            Category = LogCategory.TeamsAutomation,
            StartedOperation = "Teams-Automatik gestartet",
            AccessDeniedText =
                "Die Teams-Mitgliedschaften können nicht gelesen werden (fehlende Berechtigung " +
                "Team.ReadBasic.All in der App-Registrierung?). Das Teams-Laufwerk wird nicht eingebunden.",
            RefreshOperation = "Mitgliedschaften lesen",
            RefreshFailedText = "Die Teams-Mitgliedschaften konnten nicht gelesen werden; die bisherigen Ordner bleiben.",
            RemovedReasons =
                "Mitgliedschaft entfallen, Team bzw. Kanal umbenannt, durch Filter ausgeschlossen oder kein Zugriff mehr",
            FolderNounDative = "Team-Ordnern",
            LetterConflictEventId = EventIds.TeamsLetterConflict,
            FailedEventId = EventIds.TeamsAutomationFailed,
            ProtectedRootText =
                "Die oberste Ebene des Teams-Laufwerks ist schreibgeschützt: Team-Ordner lassen sich nicht " +
                "anlegen, umbenennen oder löschen.",
            ProtectedSubText =
                "Kanalordner sind Einhängepunkte für die Bibliothek des Kanals: Sie lassen sich nicht anlegen, " +
                "umbenennen, verschieben oder löschen.",
        };
    }

    /// <summary>
    /// Textbausteine des gemeinsamen Treibers; Quelle der Meldungen, Texte, des Ereignisprotokolls
    /// und des Meldungsordners – damit tragen alle Texte den Namen der jeweiligen Quelle.
    /// </summary>
    public CollectionTexts Texts { get; }

    /// <summary>
    /// Derived on each read, so a new RefreshMinutes from Apply takes effect at the next query.
    /// </summary>
    public TimeSpan RefreshInterval => TimeSpan.FromMinutes(_settings.RefreshMinutes);

    /// <summary>Minutentakt der Aktualisierung, nur wenn dieser vom Standard abweicht; sonst null.</summary>
    public int? ExplicitRefreshMinutes => _settings.RefreshMinutes == TeamsSettings.DefaultRefreshMinutes
        ? null
        : _settings.RefreshMinutes;

    /// <summary>Woher die geltende Richtlinie stammt (Datei, Richtlinie).</summary>
    public string SettingsSource => string.Join(", ",
        _settings.Sources.Values.Distinct().Where(s => s != "Standard"));

    /// <summary>Ergebnis des letzten Abrufs aller Mitgliedschaften.</summary>
    public IReadOnlyList<TeamOverview> Overview => _overview;

    /// <summary>
    /// Returns true only when the fingerprint differs; an equal fingerprint leaves the current
    /// settings and compiled patterns untouched.
    /// </summary>
    public bool Apply(TeamsSettings settings)
    {
        if (settings.Fingerprint == _settings.Fingerprint)
        {
            return false;
        }

        (_include, _exclude) = Patterns(settings);
        // Assigned after the patterns so _settings is never newer than the compiled regexes.
        _settings = settings;
        return true;
    }

    /// <summary>Einschluss-/Ausschluss-Muster aus den Richtlinien (je null, wenn keines angegeben ist).</summary>
    private static (Regex? Include, Regex? Exclude) Patterns(TeamsSettings s) =>
    (
        string.IsNullOrEmpty(s.IncludePattern)
            ? null : new Regex(s.IncludePattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200)),
        string.IsNullOrEmpty(s.ExcludePattern)
            ? null : new Regex(s.ExcludePattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200))
    );

    /// <summary>
    /// Null patterns print "(alle)" and "(keins)"; an empty-string pattern prints as empty,
    /// although Patterns treats it like null.
    /// </summary>
    public string SettingsText =>
        $"Einschluss: {_settings.IncludePattern ?? "(alle)"}, Ausschluss: {_settings.ExcludePattern ?? "(keins)"}, " +
        $"{_settings.ExcludedGroupIds.Count} ausgeschlossene Gruppen-IDs, " +
        $"archivierte Teams {(_settings.ShowArchived ? "anzeigen" : "ausblenden")}, " +
        $"private/freigegebene Kanäle {(_settings.IncludeChannels ? "einbinden" : "nicht einbinden")}, " +
        $"Aktualisierung alle {_settings.RefreshMinutes} Minuten";

    /// <summary>
    /// A null exception yields false, so a team without a recorded error is never kept because of
    /// it.
    /// </summary>
    private static bool IsTransient(RemoteException? ex) =>
        ex?.Kind is RemoteErrorKind.Transient or RemoteErrorKind.Throttled or RemoteErrorKind.ServerError;

    /// <summary>
    /// Throttled and server errors announce a retry; any kind not listed falls back to "Fehler"
    /// plus the short text.
    /// </summary>
    private static string ErrorText(RemoteException ex) => ex.Kind switch
    {
        RemoteErrorKind.AccessDenied => "kein Zugriff (" + ex.ShortText + ")",
        RemoteErrorKind.NotFound => "nicht gefunden (" + ex.ShortText + ")",
        RemoteErrorKind.Throttled => "gedrosselt (" + ex.ShortText + "), wird erneut versucht",
        RemoteErrorKind.ServerError
            => "Verbindungs- bzw. Serverfehler (" + ex.ShortText + "), wird erneut versucht",
        _ => "Fehler " + ex.ShortText,
    };

    /// <summary>
    /// For example, group "g1" and channel "c7" give "g1/c7"; PlanAsync, LoadChannelsAsync and
    /// ResolveAsync all build keys this way, so their cache entries match.
    /// </summary>
    private static string ChannelKey(string groupId, string channelId) => groupId + "/" + channelId;

    /// <summary>
    /// Kurzer, stabiler Schlüssel aus der Kanal-ID für die Namensvergabe der Kanalordner.
    /// </summary>
    private static string ChannelNameKey(string channelId) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(channelId)))[..32].ToLowerInvariant();

    /// <summary>
    /// Ein Team im Arbeitsspeicher. <see cref="Target"/> stammt aus den bisherigen Ordnern, dem
    /// Zwischenspeicher oder dem Abruf, <see cref="DriveError"/> hält den gescheiterten Abruf fest; die
    /// zugeordneten Kanäle stehen in <see cref="Channels"/>.
    /// </summary>
    private sealed class Candidate(RemoteTeam team)
    {
        /// <summary>
        /// The membership as returned by GetJoinedTeamsAsync; its GroupId is the folder key.
        /// </summary>
        public RemoteTeam Team { get; } = team;

        /// <summary>
        /// The team library; null after planning means neither the existing folder, the store nor
        /// the remote resolve supplied one.
        /// </summary>
        public RemoteTarget? Target;
        /// <summary>
        /// Set only when the batched resolve returned no value; stays null for targets found in
        /// existing folders or the store.
        /// </summary>
        public RemoteException? DriveError;
        /// <summary>Fehler beim Abruf der Kanäle; null heißt erfolgreich oder noch nicht versucht.</summary>
        public RemoteException? ChannelError;
        /// <summary>
        /// True when an existing folder is kept despite a transient library failure; Report then
        /// shows it with the previous state.
        /// </summary>
        public bool Kept;

        /// <summary>Die diesem Team zugeordneten privaten und freigegebenen Kanäle.</summary>
        public readonly List<ChannelCandidate> Channels = [];
    }

    /// <summary>
    /// Ein Kanal: PrivateChannel und SharedChannel (StandardChannel liegt in <see cref="Candidate.Target"/>).
    /// </summary>
    private sealed class ChannelCandidate(RemoteChannel channel)
    {
        /// <summary>
        /// A private or shared channel assigned to exactly one candidate team.
        /// </summary>
        public RemoteChannel Channel { get; } = channel;
        /// <summary>
        /// The channel's own file folder; null when resolving it failed.
        /// </summary>
        public RemoteTarget? Target;
        /// <summary>
        /// Text for the overview when Target is null; set only after a failed remote resolve.
        /// </summary>
        public string? Reason;
        /// <summary>
        /// True when that failure was transient; such channels go into KeepSubKeys so their
        /// existing subfolder stays.
        /// </summary>
        public bool Transient;
    }

    /// <summary>Ergebnis von <see cref="PlanAsync"/>: auszuschließende Einträge und Auflösungen je Team und je Kanal.</summary>
    private sealed class PlanState
    {
        /// <summary>
        /// Entries removed by filter or by the archived policy; they never reach resolving and are
        /// reported as they are.
        /// </summary>
        public readonly List<TeamOverview> Excluded = [];
        /// <summary>
        /// Teams that passed the filters, in membership order; Report walks this list again.
        /// </summary>
        public readonly List<Candidate> Candidates = [];
    }

    /// <summary>
    /// Steps in order: filter the memberships, resolve missing team libraries in one batch,
    /// optionally load channels, then turn each candidate into a shown, kept or dropped folder.
    /// </summary>
    public async Task<CollectionPlan> PlanAsync(IReadOnlyDictionary<string, CollectionFolder> existing,
        Guid corr, CancellationToken ct)
    {
        // Found counts every membership, including teams excluded below.
        var teams = await _services.Remote.GetJoinedTeamsAsync(ct).ConfigureAwait(false);
        var plan = new CollectionPlan { Found = teams.Count, State = new PlanState() };
        var state = (PlanState)plan.State;
        foreach (var team in teams)
        {
            // Filters run before the archived check, so an archived team that also matches a
            // filter is reported as Filtered, not HiddenArchived.
            if (FilterReason(team) is { } reason)
            {
                state.Excluded.Add(new TeamOverview(team.DisplayName, team.GroupId, team.IsArchived, null,
                    TeamEntryState.Filtered, reason, []));
                continue;
            }

            // Archived teams stay visible only when ShowArchived is on; they are then marked
            // read-only further down.
            if (team.IsArchived && !_settings.ShowArchived)
            {
                state.Excluded.Add(new TeamOverview(team.DisplayName, team.GroupId, true, null,
                    TeamEntryState.HiddenArchived, "archiviert; Richtlinie „Archivierte Teams anzeigen“ ist aus", []));
                continue;
            }

            // Only teams passing both checks become candidates.
            state.Candidates.Add(new Candidate(team));
        }

        var candidates = state.Candidates;

        // Team-Laufwerke ohne Zwischenspeicher-Eintrag gemeinsam auflösen.
        var unresolved = new List<Candidate>();
        // Resolution order per team: target of the existing folder, then the store; only teams
        // with neither go into the remote batch.
        foreach (var c in candidates)
        {
            // An existing folder with a null Target falls through to the store.
            c.Target = existing.GetValueOrDefault(c.Team.GroupId)?.Target ?? _driveStore.Get(c.Team.GroupId);
            if (c.Target is null)
            {
                unresolved.Add(c);
            }
        }

        // Skipped entirely when every target was already known, so a steady refresh makes no
        // resolve call.
        if (unresolved.Count > 0)
        {
            // Results are paired with the requests by position through Zip, so they must come back
            // in request order; Zip stops at the shorter sequence.
            var results = await _services.Remote.ResolveGroupDrivesAsync(
                unresolved.Select(c => c.Team.GroupId).ToList(), ct).ConfigureAwait(false);
            foreach (var (c, r) in unresolved.Zip(results))
            {
                // A successful resolve is written to the store so the next refresh finds it
                // without a remote call.
                if (r.Value is { } target)
                {
                    c.Target = target;
                    _driveStore.Save(c.Team.GroupId, target);
                }
                else
                {
                    // The error is kept for the transient check below and for the reason text in
                    // Report.
                    c.DriveError = r.Error;
                }
            }
        }

        // Kanalordner nur bei IncludeChannels auflösen, in einem gemeinsamen Abruf für alle Teams.
        string? hint = null;
        // With channels disabled or no candidates, no channel request is made and every Channels
        // list stays empty.
        if (_settings.IncludeChannels && candidates.Count > 0)
        {
            hint = await LoadChannelsAsync(candidates, existing, ct).ConfigureAwait(false);
        }

        // Assigned even when null, so a hint from an earlier refresh disappears once channels are
        // switched off or can be read again.
        _channelHint = hint;

        foreach (var c in candidates)
        {
            // A team is still shown without a library as long as at least one channel folder
            // resolved.
            var driveOk = c.Target is not null;
            var channelFolders = c.Channels.Where(ch => ch.Target is not null).ToList();
            // Neither a library nor any channel folder: the team is not planned as a shown folder.
            if (!driveOk && channelFolders.Count == 0)
            {
                // Weder Laufwerk noch Kanalordner: einbinden lohnt nicht (Team bleibt als Eintrag in der Übersicht).
                if (existing.ContainsKey(c.Team.GroupId) && IsTransient(c.DriveError))
                {
                    // Example: an already mounted team whose library resolve is throttled gets
                    // Kept and its key goes into KeepSubKeys' team-level counterpart KeepKeys; an
                    // AccessDenied failure does not keep it.
                    c.Kept = true;
                    plan.KeepKeys.Add(c.Team.GroupId);
                }

                continue;
            }

            // Unterordnernamen je Team gemeinsam vergeben; nur wenn die Kanäle gelesen werden konnten.
            List<PlannedSubFolder>? subFolders = null;
            // After a failed channel read SubFolders stays null rather than an empty list; without
            // that, a temporary failure would look like a team with no channels.
            if (c.ChannelError is null)
            {
                // Names are assigned per team over all its resolved channels together, keyed by
                // the hashed channel ID, with ChannelLabel building each name from display name
                // and kind.
                var labels = TeamFolderNames.Assign(channelFolders.Select(x =>
                    (Key: ChannelNameKey(x.Channel.Id),
                        Name: TeamFolderNames.ChannelLabel(x.Channel.DisplayName, x.Channel.Kind))));
                // Looks up each name under the same ChannelNameKey used in the assignment, so
                // duplicate display names still map to their own channel.
                subFolders = channelFolders.Select(x => new PlannedSubFolder(x.Channel.Id, x.Channel.DisplayName,
                        labels[ChannelNameKey(x.Channel.Id)], x.Target!, x.Channel.Kind))
                    .ToList();
            }

            // Tag carries the Candidate so the plan entry can be tied back to its team data.
            plan.Shown.Add(new PlannedFolder
            {
                Key = c.Team.GroupId,
                Title = c.Team.DisplayName,
                Target = c.Target,
                Tag = c,
                Origin = "Team",
                ReadOnlyReason = c.Team.IsArchived
                    ? "Das Team „" + c.Team.DisplayName + "“ ist archiviert. Archivierte Teams sind schreibgeschützt."
                    : null,
                SubFolders = subFolders,
                KeepSubKeys =
                    [.. c.Channels.Where(x => x.Target is null && x.Transient).Select(x => x.Channel.Id)],
            });
        }

        // KeepKeys and Shown are filled; Withheld is left untouched here.
        return plan;
    }

    /// <summary>
    /// Lädt die Kanäle aller Teams in einem Abruf und ordnet jeden privaten bzw. freigegebenen Kanal genau
    /// einem Team zu, bevorzugt dem Team, dem er gehört. Gibt einen Hinweis zurück, wenn der Abruf bei allen
    /// Teams an der fehlenden delegierten Berechtigung Channel.ReadBasic.All scheitert.
    /// </summary>
    private async Task<string?> LoadChannelsAsync(List<Candidate> candidates,
        IReadOnlyDictionary<string, CollectionFolder> existing, CancellationToken ct)
    {
        // One batched request for all candidates; results are again paired by position.
        var results = await _services.Remote.GetTeamChannelsAsync(
            candidates.Select(c => c.Team.GroupId).ToList(), ct).ConfigureAwait(false);
        // Each team's read error is recorded even when others succeed; the hint below is set only
        // if all of them fail with AccessDenied.
        foreach (var (c, r) in candidates.Zip(results))
        {
            c.ChannelError = r.Error;
        }

        // Scheitert der Abruf bei allen Teams an der Berechtigung, genügt ein gemeinsamer Hinweis.
        string? hint = results.All(r =>
            r.Error?.Kind == RemoteErrorKind.AccessDenied) ? ChannelPermissionHint : null;

        // Ein freigegebener Kanal kann in mehreren Teams erscheinen; er wird nur einem davon zugeordnet.
        foreach (var group in candidates.Zip(results)
                     .SelectMany(x => (x.Second.Value ?? [])
                         .Where(ch => ch.Kind != ChannelKind.Standard)
                         .Select(ch => (Candidate: x.First, Channel: ch)))
                     .GroupBy(x => x.Channel.Id, StringComparer.Ordinal))
        {
            // Per channel ID, an owning team (Incoming false sorts as 0) wins over teams that
            // merely receive it, then team name, then group ID. Example: a shared channel owned by
            // "Beta" and incoming in "Alpha" goes to Beta, although Alpha sorts first by name.
            var channel = group
                .OrderBy(x => x.Channel.Incoming ? 1 : 0)
                .ThenBy(x => x.Candidate.Team.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Candidate.Team.GroupId, StringComparer.Ordinal)
                .First();
            // Standard channels were dropped before grouping, so only private and shared channels
            // are added.
            channel.Candidate.Channels.Add(new ChannelCandidate(channel.Channel));
        }

        // Kanalziele aus den bisherigen Ordnern bzw. dem Zwischenspeicher übernehmen; die übrigen gemeinsam auflösen.
        var unresolvedChannels = new List<(Candidate C, ChannelCandidate Ch)>();
        // Only channels assigned above are resolved; teams whose channel read failed have none.
        foreach (var c in candidates)
        {
            foreach (var ch in c.Channels)
            {
                var key = ChannelKey(c.Team.GroupId, ch.Channel.Id);
                // Looks for an existing subfolder with the channel ID as key, then the store under
                // the composite key; either source avoids the remote call.
                ch.Target = existing.GetValueOrDefault(c.Team.GroupId)?.SubFolders
                    .FirstOrDefault(x => x.Key == ch.Channel.Id)?.Target
                            ?? _driveStore.Get(key);
                if (ch.Target is null)
                {
                    unresolvedChannels.Add((c, ch));
                }
            }
        }

        // All unknown channel folders across every team go into a single request.
        if (unresolvedChannels.Count > 0)
        {
            // Pairs of group ID and channel ID; results are matched to them by position.
            var results2 = await _services.Remote.ResolveChannelFoldersAsync(
                unresolvedChannels.Select(u => (u.C.Team.GroupId, u.Ch.Channel.Id)).ToList(), ct).ConfigureAwait(false);
            foreach (var (u, r) in unresolvedChannels.Zip(results2))
            {
                if (r.Value is { } target)
                {
                    u.Ch.Target = target;
                    // Saved under the composite key so both later plans and ResolveAsync find it.
                    _driveStore.Save(ChannelKey(u.C.Team.GroupId, u.Ch.Channel.Id), target);
                }
                else
                {
                    // Transient marks channels whose existing subfolder should be kept.
                    u.Ch.Transient = IsTransient(r.Error);
                    // An empty Value is taken to come with an Error; AccessDenied gets its own
                    // wording, every other kind goes through ErrorText.
                    u.Ch.Reason = r.Error!.Kind == RemoteErrorKind.AccessDenied
                        ? "kein Zugriff auf die Dateien des Kanals (" + r.Error.ShortText + ")"
                        : "Dateiordner nicht auflösbar: " + ErrorText(r.Error);
                }
            }
        }

        // Null unless every team's channel read failed with AccessDenied.
        return hint;
    }

    /// <summary>
    /// Top-level folder names come from team titles, keyed by group ID.
    /// </summary>
    public IReadOnlyDictionary<string, string> AssignNames(IReadOnlyList<PlannedFolder> shown) =>
        TeamFolderNames.Assign(shown.Select(p => (p.Key, p.Title)));

    /// <summary>
    /// Example: key "1a2b-3c4d" gives the suffix "1a2bc4d"; the group ID is unique, so equal team
    /// names end up distinct.
    /// </summary>
    public string CollisionSuffix(PlannedFolder folder) =>
        // Die Gruppen-ID ohne Bindestriche macht gleichnamige Team-Ordner eindeutig.
        folder.Key.Replace("-", "");

    /// <summary>
    /// Übersicht der letzten Aktualisierung: die gefundenen Mitgliedschaften mit dem Zustand, in den
    /// das Laufwerk sie gebracht hat; anschließend wird das Ergebnis protokolliert.
    /// </summary>
    public void Report(CollectionPlan plan, CollectionApplyResult result, long ms, Guid corr)
    {
        // Only plans from PlanAsync carry a PlanState; another state would make this cast throw.
        var state = (PlanState)plan.State;
        // Excluded entries go in unchanged; candidates add their state as applied by the driver.
        var overview = new List<TeamOverview>(state.Excluded);
        foreach (var c in state.Candidates)
        {
            var driveOk = c.Target is not null;
            // A folder in the result that was not merely kept is shown normally. Example reason
            // for an archived team without library: "archiviert, schreibgeschützt; Bibliothek
            // nicht auflösbar (…), nur Kanalordner".
            if (result.Folders.TryGetValue(c.Team.GroupId, out var folder) && !c.Kept)
            {
                var why = (c.Team.IsArchived ? "archiviert, schreibgeschützt" : "")
                    + (!driveOk
                        ? (c.Team.IsArchived ? "; " : "") + "Bibliothek nicht auflösbar ("
                          + (c.DriveError is null ? "?" : ErrorText(c.DriveError)) + "), nur Kanalordner"
                        : "");
                overview.Add(new TeamOverview(c.Team.DisplayName, c.Team.GroupId, c.Team.IsArchived,
                    folder.FolderName, TeamEntryState.Shown, why, ChannelOverviews(c, folder)));
            }
            else if (c.Kept && folder is not null)
            {
                // Kept teams are only set when DriveError was transient, so the error used here is
                // present.
                overview.Add(new TeamOverview(c.Team.DisplayName, c.Team.GroupId, c.Team.IsArchived,
                    folder.FolderName, TeamEntryState.Shown,
                    "Bibliothek gerade nicht erreichbar (" + ErrorText(c.DriveError!)
                    + "); bisheriger Stand bleibt", ChannelOverviews(c, folder)));
            }
            else if (plan.Withheld.TryGetValue(c.Team.GroupId, out var withheld))
            {
                // Teams the driver withheld are listed as Filtered with the driver's reason and no
                // channels.
                overview.Add(new TeamOverview(c.Team.DisplayName, c.Team.GroupId, c.Team.IsArchived, null,
                    TeamEntryState.Filtered, withheld, []));
            }
            else
            {
                // Anything else was planned but not mounted; without a recorded error the reason
                // has no detail.
                var reason = c.DriveError is null
                    ? "Bibliothek nicht auflösbar"
                    : "Bibliothek nicht auflösbar: " + ErrorText(c.DriveError) + "; wird im nächsten Intervall erneut versucht";
                overview.Add(new TeamOverview(c.Team.DisplayName, c.Team.GroupId, c.Team.IsArchived, null,
                    TeamEntryState.Error, reason, ChannelOverviews(c, null)));
            }
        }

        // Sorted by name in the current culture, then by group ID, so equal names get a stable
        // order.
        _overview = overview
            .OrderBy(o => o.TeamName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(o => o.GroupId, StringComparer.Ordinal)
            .ToList();
        // Logging runs after _overview is replaced, because LogRefresh reads it.
        LogRefresh(plan.Found, result, ms, corr);
    }

    /// <summary>Die Kanalordner eines Teams inkl. Unterordner-zu-Kanal-Zuordnung.</summary>
    private IReadOnlyList<ChannelOverview> ChannelOverviews(Candidate c, CollectionFolder? folder)
    {
        // An empty list also stands for "channels disabled".
        var list = new List<ChannelOverview>();
        if (!_settings.IncludeChannels)
        {
            return list;
        }

        // A failed channel read produces at most one summary entry instead of per-channel entries.
        if (c.ChannelError is not null)
        {
            // Fehlende Berechtigung steht im gemeinsamen Hinweis und wird nicht je Team wiederholt.
            if (_channelHint is not null && c.ChannelError.Kind == RemoteErrorKind.AccessDenied)
            {
                return list;
            }

            list.Add(new ChannelOverview("(Kanäle)", ChannelKind.Standard, null, TeamEntryState.Error,
                c.ChannelError.Kind == RemoteErrorKind.AccessDenied
                    ? "Kanäle nicht lesbar (" + c.ChannelError.ShortText + "); fehlt Channel.ReadBasic.All?"
                    : "Kanäle nicht lesbar: " + ErrorText(c.ChannelError)));
            return list;
        }

        // Listed by display name; channels whose folder failed to resolve are included as errors.
        foreach (var ch in c.Channels.OrderBy(x => x.Channel.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            // The subfolder name from the applied folder, if the channel got one.
            var subName = folder?.SubFolders.FirstOrDefault(f => f.Key == ch.Channel.Id)?.FolderName;
            // A channel counts as Shown when it resolved now or still has a subfolder from before;
            // example: a throttled channel with an existing subfolder stays Shown.
            var state = ch.Target is not null || subName is not null ? TeamEntryState.Shown : TeamEntryState.Error;
            // For a failed channel, the recorded reason plus a note that the previous state
            // remains when a subfolder exists; for a resolved incoming channel, a note that
            // another team shared it.
            var why = ch.Target is null
                ? ch.Reason + (subName is not null ? "; bisheriger Stand bleibt" : "")
                : ch.Channel.Incoming ? "von einem anderen Team freigegeben" : "";
            list.Add(new ChannelOverview(ch.Channel.DisplayName, ch.Channel.Kind,
                state == TeamEntryState.Shown ? subName : null, state, why));
        }

        return list;
    }

    /// <summary>
    /// Writes one summary entry, then a warning per new or changed problem and an info entry per
    /// resolved one.
    /// </summary>
    private void LogRefresh(int total, CollectionApplyResult result, long ms, Guid corr)
    {
        var overview = _overview;
        var shown = overview.Count(x => x.State == TeamEntryState.Shown);
        // ReadOnly comes from TeamOverview; the summary prints it as the archived count.
        var readOnly = overview.Count(x => x.ReadOnly);
        var filtered = overview.Where(x => x.State == TeamEntryState.Filtered).ToList();
        var hidden = overview.Count(x => x.State == TeamEntryState.HiddenArchived);
        // Unknown is counted as failed, just like Error.
        var failed = overview.Where(x => x.State is TeamEntryState.Error or TeamEntryState.Unknown).ToList();
        // Subfolders marked for removal are not counted.
        var subFolders = result.Folders.Values.Sum(f => f.SubFolders.Count(c => !c.RemovalPending));
        // The filtered list in the message stops after 30 names, with a count of the rest.
        _services.Log.Write(new LogEntry
        {
            Category = LogCategory.TeamsAutomation,
            Severity = LogSeverity.Info,
            Operation = "Mitgliedschaften gelesen",
            Result = "OK",
            Message =
                $"{total} Teams gefunden, {shown} angezeigt ({readOnly} archiviert, schreibgeschützt), " +
                $"{filtered.Count} durch Filter ausgeschlossen, {hidden} archiviert ausgeblendet, " +
                $"{failed.Count} nicht angezeigt wegen Fehler; {subFolders} Kanalordner" +
                (filtered.Count > 0
                    ? ". Gefiltert: " + string.Join(", ", filtered.Take(30).Select(f => $"„{f.TeamName}“ ({f.Reason})")) +
                      (filtered.Count > 30 ? $" … und {filtered.Count - 30} weitere" : "")
                    : "") + ".",
            DriveLetter = _settings.Letter,
            DurationMs = ms,
            CorrelationId = corr,
        });

        // Auffällige Einträge je Team und Kanal: Fehler sowie angezeigte Teams mit Einschränkung.
        var problems = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Collects problems per team and per channel; later keys overwrite earlier ones.
        foreach (var o in overview)
        {
            // Shown entries count as problems when their reason contains "nicht", such as an
            // unresolvable library or a kept team; the plain archived reason does not match.
            if (o.State is TeamEntryState.Error or TeamEntryState.Unknown
                || (o.State == TeamEntryState.Shown
                    && o.Reason.Contains("nicht", StringComparison.Ordinal)))
            {
                problems[o.GroupId] =
                    $"Team „{o.TeamName}“ (Gruppe {o.GroupId}): {o.Reason}.";
            }

            foreach (var ch in o.Channels.Where(ch => ch.State is TeamEntryState.Unknown or TeamEntryState.Error))
            {
                // Channel keys use the channel's display name, matching the "(Kanäle)" summary
                // entry removed below.
                problems[o.GroupId + "/" + ch.Name] =
                    $"Team „{o.TeamName}“ (Gruppe {o.GroupId}), Kanal „{ch.Name}“: {ch.Reason}.";
            }
        }

        // With the shared hint present, per-team "(Kanäle)" problems are replaced by one entry
        // under "channels".
        if (_channelHint is not null)
        {
            foreach (var key in problems.Keys.Where(k => k.EndsWith("/(Kanäle)", StringComparison.Ordinal)).ToList())
            {
                problems.Remove(key);
            }

            problems["channels"] = _channelHint;
        }

        // A new or changed text is logged as a warning; an unchanged one only at debug level when
        // debug is enabled.
        foreach (var (id, text) in problems)
        {
            var changed = !_reportedErrors.TryGetValue(id, out var old) || old != text;
            if (changed || _services.Log.DebugEnabled)
            {
                Log(changed ? LogSeverity.Warning : LogSeverity.Debug,
                    "Team nicht vollständig eingebunden", "Fehler", text, corr);
            }
        }

        // Keys from the last refresh missing now are logged once as fixed, using their old text.
        foreach (var id in _reportedErrors.Keys.Except(problems.Keys, StringComparer.OrdinalIgnoreCase).ToList())
        {
            Log(LogSeverity.Info, "Team wieder vollständig eingebunden", "OK",
                "Behoben: " + _reportedErrors[id], corr);
        }

        // Replaced with the current set so the next refresh compares against this one.
        _reportedErrors.Clear();
        foreach (var (id, text) in problems)
        {
            _reportedErrors[id] = text;
        }
    }

    /// <summary>Grund, um die Mitgliedschaft auszunehmen; null wenn sie angezeigt wird.</summary>
    private string? FilterReason(RemoteTeam t)
    {
        // Group IDs compare case-insensitively.
        if (_settings.ExcludedGroupIds.Contains(t.GroupId, StringComparer.OrdinalIgnoreCase))
        {
            return "Gruppen-ID ausgeschlossen";
        }

        // Include and exclude match the display name; the 200 ms regex timeout makes a too-slow
        // match throw RegexMatchTimeoutException instead of hanging.
        if (_include is not null && !_include.IsMatch(t.DisplayName))
        {
            return "passt nicht zum Einschluss-Muster " + _settings.IncludePattern;
        }

        // Checked after include, so a name must pass include before exclude can apply.
        if (_exclude is not null && _exclude.IsMatch(t.DisplayName))
        {
            return "passt zum Ausschluss-Muster " + _settings.ExcludePattern;
        }

        return null;
    }

    /// <summary>
    /// Löst die Bibliothek eines Team-Ordners (aus dem Zwischenspeicher, sofern nicht <paramref name="fresh"/>)
    /// bzw. eines Kanalordners (stets neu) auf und legt das Ergebnis im Zwischenspeicher ab.
    /// </summary>
    public async Task<(RemoteTarget Target, bool Cached)> ResolveAsync(CollectionFolder folder,
        CollectionSubFolder? sub, bool fresh, CancellationToken ct)
    {
        // Channel folders are always resolved remotely and reported as not cached; fresh only
        // clears the store entry first.
        if (sub is not null)
        {
            var key = ChannelKey(folder.Key, sub.Key);
            if (fresh)
            {
                // Removed before the remote call, so a failed resolve leaves no cached entry
                // behind.
                _driveStore.Remove(key);
            }

            // A single-element batch; its only result is at index 0.
            var r = (await _services.Remote.ResolveChannelFoldersAsync([ (folder.Key, sub.Key) ], ct).ConfigureAwait(false))[0];
            if (r.Value is null)
            {
                // The remote error is rethrown to the caller unchanged.
                throw r.Error!;
            }

            _driveStore.Save(key, r.Value);
            return (r.Value, false);
        }

        // With fresh, the team's cache entry is dropped and the library is always resolved again.
        if (fresh)
        {
            _driveStore.Remove(folder.Key);
        }
        else if (_driveStore.Get(folder.Key) is { } cached)
        {
            // Cached is true only on this path; Loaded reports it.
            return (cached, true);
        }

        // Failures of this call propagate; the store is written only after success.
        var target = await _services.Remote.ResolveGroupDriveAsync(folder.Key, ct).ConfigureAwait(false);
        _driveStore.Save(folder.Key, target);
        return (target, false);
    }

    public void Loaded(CollectionFolder folder, CollectionSubFolder? sub, LibraryScope scope, bool cached,
        long ms, Guid corr)
    {
        // Read-only here means the folder has a ReadOnlyReason, which PlanAsync sets for archived
        // teams.
        var readOnly = folder.ReadOnlyReason != null;
        if (sub is not null)
        {
            // Subfolders whose Tag is not a ChannelKind are labelled as private channels.
            var kind = sub.Tag is ChannelKind k ? k : ChannelKind.Private;
            _services.Log.Write(new LogEntry
            {
                Category = LogCategory.TeamsAutomation,
                Severity = LogSeverity.Info,
                Operation = "Kanalordner geladen",
                Result = "OK",
                Message =
                    $"Kanal „{sub.Title}“ ({TeamFolderNames.KindLabel(kind)}) im Team „{folder.Title}“: eigene " +
                    $"Bibliothek, {scope.Tree.Count:N0} Elemente" + (readOnly ? ", archiviert (schreibgeschützt)" : "")
                    + ".",
                DriveLetter = _settings.Letter,
                DriveId = scope.Target.DriveId,
                ItemId = scope.Target.RootItemId,
                TargetUrl = scope.Target.WebUrl,
                LocalPath = $"{_settings.Letter}:\\{folder.FolderName}\\{sub.FolderName}",
                DurationMs = ms,
                CorrelationId = corr,
            });
            // Channel folders get their own log entry and skip the team entry below.
            return;
        }

        // The message states whether the library came from the store or was resolved anew.
        _services.Log.Write(new LogEntry
        {
            Category = LogCategory.TeamsAutomation,
            Severity = LogSeverity.Info,
            Operation = "Team-Ordner geladen",
            Result = "OK",
            Message =
                $"Team „{folder.Title}“ (Gruppe {folder.Key}): Bibliothek " +
                $"{(cached ? "aus Zwischenspeicher" : "neu aufgelöst")}, {scope.Tree.Count:N0} Elemente" +
                (readOnly ? ", archiviert (schreibgeschützt)" : "") + ".",
            DriveLetter = _settings.Letter,
            DriveId = scope.Target.DriveId,
            ItemId = scope.Target.RootItemId,
            TargetUrl = scope.Target.WebUrl,
            LocalPath = $"{_settings.Letter}:\\{folder.FolderName}",
            DurationMs = ms,
            CorrelationId = corr,
        });
    }

    /// <summary>Einzeiler: Anzahl der Team- und Kanalordner und ggf. der nicht eingebundenen Teams.</summary>
    public string FoldersText(IReadOnlyList<CollectionFolder> folders)
    {
        // Example: 2 team folders with 3 live subfolders and one failed team give "2 Team-Ordner,
        // 3 Kanalordner · 1 Team(s) nicht eingebunden (siehe Teams-Übersicht)".
        var teams = folders.Count;
        var channels = folders.Sum(f => f.SubFolders.Count(c => !c.RemovalPending));
        // Failed teams are counted from the last overview, not from the given folders.
        var failed = _overview.Count(o => o.State is TeamEntryState.Unknown or TeamEntryState.Error);
        return (teams == 1 ? "1 Team-Ordner" : teams + " Team-Ordner") +
               (channels > 0 ? $", {channels} Kanalordner" : "") +
               (failed > 0 ? $" · {failed} Team(s) nicht eingebunden (siehe Teams-Übersicht)" : "");
    }

    /// <summary>Hinweis und Teams-Übersicht anhängen.</summary>
    public DriveStatus Decorate(DriveStatus status) => status with { Hint = _channelHint, Teams = _overview };

    /// <summary>
    /// Shared form for problem and resolution entries; unlike the other entries it carries no
    /// drive, item or duration data.
    /// </summary>
    private void Log(LogSeverity severity, string operation, string result, string message, Guid? corr,
        string? error = null) =>
        _services.Log.Write(new LogEntry
        {
            Category = LogCategory.TeamsAutomation,
            Severity = severity,
            Operation = operation,
            Result = result,
            Message = message,
            DriveLetter = _settings.Letter,
            CorrelationId = corr,
            ErrorText = error,
        });
}
