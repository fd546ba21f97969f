/*
 * Presents SharePoint sites from a search as the folders of one drive, with either the default
 * library or every library of a site as the target. PlanAsync runs the search and the optional
 * membership check (MembershipAsync), filters the hits through Filter, and resolves targets. It
 * hands a CollectionPlan to the caller, with a PlanState in its State. Report must later receive
 * that same plan together with the apply result; it builds the overview, counts, log entry and
 * error report from the PlanState. ResolveAsync and PlanAsync share the persistent drive store
 * under "site:"-prefixed keys, and Decorate exposes the overview and hint that the last PlanAsync
 * and Report produced.
 */
using System.Collections.Concurrent;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Die Websitesuche: sämtliche für den Benutzer auffindbaren SharePoint-Websites als Ordner eines Laufwerks,
/// gefiltert nach Websitetyp, Einschließen-/Ausschließen-Mustern und Höchstzahl. Mit
/// <c>HideWithoutMembership</c> werden Treffer ohne eigene Mitgliedschaft ausgeblendet: Microsoft-365-
/// Gruppentreffer gegen die eigenen Gruppen, übrige Treffer mit einer Prüfung je Website.
/// </summary>
public sealed class SiteSearchSource : ICollectionSource
{
    /// <summary>Grund in der Übersicht für ausgeblendete Treffer ohne eigene Mitgliedschaft.</summary>
    public const string NoMembershipReason = "keine eigene Mitgliedschaft";
    private readonly MountServices _services;
    private readonly TeamDriveStore _driveStore;
    private readonly ReportedErrors _errors;
    /// <summary>
    /// Apply replaces this field. PlanAsync copies it into a local at its start, so a swap during a
    /// run does not mix old and new settings within that run.
    /// </summary>
    private SiteSearchSettings _settings;
    /// <summary>
    /// Rebuilt by each PlanAsync from the truncation and membership hints, joined by a space. It is
    /// shown through Decorate and appended to Report's log message.
    /// </summary>
    private string? _hint;
    /// <summary>
    /// Replaced as a whole in Report; FoldersText counts its Error entries.
    /// </summary>
    private IReadOnlyList<CollectionEntryOverview> _overview = [];

    public SiteSearchSource(SiteSearchSettings settings, MountServices services)
    {
        _settings = settings;
        _services = services;
        // Persists resolved default-library targets in the journal database, so a later run or
        // ResolveAsync can skip the remote lookup.
        _driveStore = new TeamDriveStore(services.JournalDatabase);
        // The letter is read through a lambda each time, so messages use the current letter even
        // after Apply swapped the settings.
        _errors = new ReportedErrors(services.Log, LogCategory.CollectionDrive, () => _settings.Letter,
            "Website nicht eingebunden", "Website wieder eingebunden");
        Texts = new CollectionTexts
        {
            Kind = "Website-Suche",
            DriveNoun = "Websites-Laufwerk",
            StatusUrl = "SharePoint-Suche",
            Category = LogCategory.CollectionDrive,
            StartedOperation = "Website-Suche gestartet",
            AccessDeniedText = "Die SharePoint-Suche ist für diesen Benutzer nicht erlaubt (fehlende Berechtigung AllSites.Read bzw. AllSites.Write in der App-Registrierung?). Das Websites-Laufwerk wird nicht eingebunden.",
            RefreshOperation = "Websites suchen",
            RefreshFailedText = "Die Websites konnten nicht gesucht werden; die bisherigen Ordner bleiben.",
            RemovedReasons = "kein Zugriff mehr, Website gelöscht oder umbenannt, durch Filter ausgeschlossen oder über der Höchstzahl",
            FolderNounDative = "Website-Ordnern",
            LetterConflictEventId = EventIds.SiteSearchLetterConflict,
            FailedEventId = EventIds.SiteSearchFailed,
            ProtectedRootText = "Die oberste Ebene des Websites-Laufwerks ist schreibgeschützt: Website-Ordner lassen sich nicht anlegen, umbenennen oder löschen.",
            ProtectedSubText = "Bibliotheksordner sind Einhängepunkte für eine Dokumentbibliothek: Sie lassen sich nicht anlegen, umbenennen, verschieben oder löschen."
        };
    }

    public CollectionTexts Texts { get; }
    /// <summary>
    /// Example: RefreshMinutes 60 gives an interval of one hour.
    /// </summary>
    public TimeSpan RefreshInterval => TimeSpan.FromMinutes(_settings.RefreshMinutes);
    /// <summary>Nur gesetzt, wenn jemand bewusst von 60 abweicht.</summary>
    public int? ExplicitRefreshMinutes => _settings.RefreshMinutes == SiteSearchSettings.DefaultRefreshMinutes ? null : _settings.RefreshMinutes;
    /// <summary>
    /// Lists each distinct non-default origin of the settings once; the result is empty when every
    /// setting comes from "Standard".
    /// </summary>
    public string SettingsSource =>
        string.Join(", ", _settings.Sources.Values.Where(s => s != "Standard").Distinct());
    public IReadOnlyList<CollectionEntryOverview> Overview => _overview;
    /// <summary>
    /// Set in Report. The third value is the number of hidden hits (state.Hidden.Count), not the
    /// number of sites that failed to resolve.
    /// </summary>
    public (int Found, int Shown, int NotShown) Counts { get; private set; }
    /// <summary>Treffer, die nur wegen <see cref="SiteSearchSettings.HideWithoutMembership"/> ausgeblendet wurden.</summary>
    public int HiddenWithoutMembership { get; private set; }

    public bool Apply(SiteSearchSettings settings)
    {
        // Only the fingerprints are compared. Returning false tells the caller nothing changed,
        // and the previous settings object stays in place.
        if (settings.Fingerprint == _settings.Fingerprint)
        {
            return false;
        }
        _settings = settings;
        return true;
    }

    public string SettingsText =>
        $"Websitetypen: {TypesText(_settings.SiteTypes)}, " +
        $"Einschließen: {(_settings.IncludePatterns.Count == 0 ? "(alle)" : string.Join("; ", _settings.IncludePatterns))}, " +
        $"Ausschließen: {(_settings.ExcludePatterns.Count == 0 ? "(keins)" : string.Join("; ", _settings.ExcludePatterns))}, " +
        $"höchstens {_settings.MaxSites} Websites, " +
        $"{(_settings.LibraryMode == LibraryMode.AllLibraries ? "alle Bibliotheken als Unterordner" : "nur Standardbibliothek")}, " +
        $"Websites ohne eigene Mitgliedschaft {(_settings.HideWithoutMembership ? "ausgeblendet" : "angezeigt")}, " +
        $"Aktualisierung alle {_settings.RefreshMinutes} Minuten";

    /// <summary>
    /// Walks the three flags in a fixed order. Example: Team|Classic gives "Teamwebsites,
    /// klassische Websites"; no flag gives "(keine)".
    /// </summary>
    public static string TypesText(SiteTypes types)
    {
        List<string> parts = [];
        if (types.HasFlag(SiteTypes.Team))
        {
            parts.Add("Teamwebsites");
        }
        if (types.HasFlag(SiteTypes.Communication))
        {
            parts.Add("Kommunikationswebsites");
        }
        if (types.HasFlag(SiteTypes.Classic))
        {
            parts.Add("klassische Websites");
        }
        return parts.Count == 0 ? "(keine)" : string.Join(", ", parts);
    }

    /// <summary>
    /// Only a single flag value gets a specific label; null or a combination of flags falls through
    /// to "Website".
    /// </summary>
    public static string TypeLabel(SiteTypes? type) => type switch
    {
        SiteTypes.Team => "Teamwebsite",
        SiteTypes.Communication => "Kommunikationswebsite",
        SiteTypes.Classic => "Klassische Website",
        _ => "Website"
    };

    /// <summary>Der letzte Pfadteil der Website-URL, dekodiert (<c>%40</c> wird wieder zu <c>@</c>).</summary>
    public static string UrlSlug(string url)
    {
        var trimmed = url.TrimEnd('/');
        var start = trimmed.LastIndexOf('/') + 1;
        return Uri.UnescapeDataString(trimmed[start..]);
    }

    /// <summary>
    /// Holds the per-site results of one PlanAsync run. Target is filled in default-library mode
    /// and Libraries in all-libraries mode, Error records a failure, and Kept marks a previous
    /// folder that was retained. In the parallel loop each candidate is written by only one
    /// iteration.
    /// </summary>
    private sealed class Candidate(RemoteSite site)
    {
        public RemoteSite Site { get; } = site;
        public RemoteTarget? Target;
        public List<RemoteTarget>? Libraries;
        public RemoteException? Error;
        public bool Kept;
    }

    /// <summary>
    /// Carried from PlanAsync to Report through CollectionPlan.State; Report casts it back.
    /// </summary>
    private sealed class PlanState
    {
        public readonly List<CollectionEntryOverview> Hidden = [];
        public readonly List<Candidate> Candidates = [];
    }

    /// <summary>
    /// The prefix keeps site entries apart from other keys in the shared drive store.
    /// </summary>
    private static string StoreKey(string siteId) => "site:" + siteId;

    /// <summary>Alle Treffer, die Typ- und Musterfilter überstehen, ohne Mitgliedschaftsprüfung und ohne Höchstzahl:
    /// nur für diese wird die Mitgliedschaft geprüft.</summary>
    public static List<RemoteSite> MembershipCandidates(
        IEnumerable<RemoteSite> sites, SiteSearchSettings s) =>
        Filter(sites, s with { HideWithoutMembership = false, MaxSites = int.MaxValue }).Shown;

    /// <summary>Grund je ausgeblendetem Treffer ohne eigene Mitgliedschaft; beginnt mit <see cref="NoMembershipReason"/>,
    /// damit <c>Report</c> diese Treffer zählen kann.</summary>
    public static string MembershipReason(RemoteSite site) => site.GroupId == null
        ? NoMembershipReason + " auf der Website (Zugriff z. B. nur über „Jeder außer externen Benutzern“ oder eine Sicherheitsgruppe); Option „Websites ohne eigene Mitgliedschaft ausblenden“"
        : NoMembershipReason + " in der Microsoft-365-Gruppe (z. B. öffentliches Team); Option „Websites ohne eigene Mitgliedschaft ausblenden“";

    /// <summary>Feste Reihenfolge Typ → Einschließen → Ausschließen → Mitgliedschaft → Höchstzahl. Sortiert wird
    /// alphabetisch nach Titel, dann <c>Url</c> (deterministischer Schnitt).</summary>
    public static (List<RemoteSite> Shown, List<(RemoteSite Site, TeamEntryState State, string Reason)> Hidden)
        Filter(IEnumerable<RemoteSite> sites, SiteSearchSettings s,
            Func<RemoteSite, bool>? isMember = null)
    {
        // In the loop each site lands in exactly one of hidden or pool, and the first rule that
        // matches gives the reason.
        List<(RemoteSite Site, TeamEntryState State, string Reason)> hidden = [];
        List<RemoteSite> pool = [];
        foreach (RemoteSite site in sites)
        {
            // A null Type marks a hit that is never shown; its own ExcludedReason is used when one
            // is present.
            if (site.Type == null)
            {
                hidden.Add((site, TeamEntryState.Filtered, site.ExcludedReason ?? "Systemwebsite"));
            }
            else if (!s.SiteTypes.HasFlag((SiteTypes)site.Type))
            {
                hidden.Add((site, TeamEntryState.Filtered, TypeLabel(site.Type) + "; dieser Websitetyp ist nicht eingeschaltet"));
            }
            else if (s.IncludePatterns.Count > 0 && WildcardPattern.FirstMatch(s.IncludePatterns, site.Title, site.Url) == null)
            {
                hidden.Add((site, TeamEntryState.Filtered,
                    $"passt zu keinem Einschließen-Muster ({string.Join("; ", s.IncludePatterns)})"));
            }
            else if (WildcardPattern.FirstMatch(s.ExcludePatterns, site.Title, site.Url) is { } pattern)
            {
                hidden.Add((site, TeamEntryState.Filtered, "passt zum Ausschließen-Muster " + pattern));
            }
            else if (s.HideWithoutMembership && isMember != null && !isMember(site))
            {
                hidden.Add((site, TeamEntryState.Filtered, MembershipReason(site)));
            }
            else
            {
                pool.Add(site);
            }
        }
        // Sorting by trimmed title and then by URL makes the cut stable when titles tie.
        var ordered = pool
            .OrderBy(x => x.Title.Trim(), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Url, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Example: MaxSites 50 with 53 hits in the pool moves the last three in sort order to
        // OverLimit, and Take keeps the first 50.
        foreach (RemoteSite cut in ordered.Skip(s.MaxSites))
        {
            hidden.Add((cut, TeamEntryState.OverLimit, $"über der Höchstzahl von {s.MaxSites} Websites (alphabetisch nach Titel)"));
        }
        return (ordered.Take(s.MaxSites).ToList(), hidden);
    }

    public async Task<CollectionPlan> PlanAsync(
        IReadOnlyDictionary<string, CollectionFolder> existing, Guid corr, CancellationToken ct)
    {
        SiteSearchSettings settings = _settings;
        // Only the site types go to the server; patterns, membership and the limit are applied
        // locally in Filter.
        SiteSearchResult search = await _services.Remote.SearchSitesAsync(settings.SiteTypes, ct).ConfigureAwait(false);
        _hint = search.Truncated
            ? $"Die Suche wurde nach {search.Sites.Count} Treffern abgeschnitten; Einschließen-Muster schränken die Auswahl ein."
            : null;
        // Found counts every raw hit, including hits that Filter later hides.
        CollectionPlan plan = new() { Found = search.Sites.Count };
        var state = new PlanState();
        plan.State = state;

        Func<RemoteSite, bool>? isMember = null;
        // Membership is gathered asynchronously in advance and passed as a synchronous predicate,
        // because Filter itself does not await.
        if (settings.HideWithoutMembership)
        {
            (Func<RemoteSite, bool> member, string? hint) = await MembershipAsync(MembershipCandidates(search.Sites, settings), ct)
                .ConfigureAwait(false);
            isMember = member;
            if (hint != null)
            {
                // Appends to a truncation hint instead of replacing it, so both messages reach the
                // log and the status.
                _hint = _hint == null ? hint : _hint + " " + hint;
            }
        }

        (List<RemoteSite> shown, var cut) = Filter(search.Sites, settings, isMember);
        foreach ((RemoteSite site, TeamEntryState cutState, string reason) in cut)
        {
            // Hidden hits get no folder name. Report puts them first in its entry list.
            state.Hidden.Add(new CollectionEntryOverview(site.Title, TypeLabel(site.Type), site.Id, site.Url, null, cutState, reason));
        }

        state.Candidates.AddRange(shown.Select(s => new Candidate(s)));
        // Lookup order: the existing folder's target (only if it has a library), then the drive
        // store, and only the remaining sites go into one batched remote call.
        if (settings.LibraryMode == LibraryMode.DefaultLibrary)
        {
            // Zuerst bisheriger Ordner oder Zwischenspeicher; nur die übrigen Websites werden neu aufgelöst.
            var unresolved = new List<Candidate>();
            foreach (var candidate in state.Candidates)
            {
                CollectionFolder? previous = existing.GetValueOrDefault(candidate.Site.Id);
                candidate.Target = previous is { HasLibrary: true } ? previous.Target : null;
                candidate.Target ??= _driveStore.Get(StoreKey(candidate.Site.Id));
                if (candidate.Target == null)
                {
                    unresolved.Add(candidate);
                }
            }
            if (unresolved.Count > 0)
            {
                var resolved = await _services.Remote
                    .ResolveSiteDrivesAsync(unresolved.Select(c => c.Site.Id).ToList(), ct)
                    .ConfigureAwait(false);
                // Zip pairs results with the unresolved candidates by position, so the batch
                // answer must keep the order of the requested ids.
                foreach ((Candidate candidate, RemoteResult<RemoteTarget> result) in unresolved.Zip(resolved))
                {
                    if (result.Value is { } target)
                    {
                        candidate.Target = target;
                        // Ohne Rückschreibung löst ein zweiter Laufwerksbuchstabe für dieselbe Website
                        // den Standard-Endpunkt erneut auf (unnötiger Graph-Aufruf).
                        _driveStore.Save(StoreKey(candidate.Site.Id), target);
                    }
                    else
                    {
                        // The error is kept so the keep decision below and Report's reason text
                        // can use it.
                        candidate.Error = result.Error;
                    }
                }
            }
        }
        else
        {
            // Je Website ein Aufruf, nacheinander dort zu langsam (Mitglied von vielen Websites).
            await Parallel.ForEachAsync(
                state.Candidates,
                new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
                async (candidate, token) =>
                {
                    try
                    {
                        var libraries = await _services.Remote.GetSiteLibrariesAsync(candidate.Site.Id, token)
                            .ConfigureAwait(false);
                        candidate.Libraries = libraries.ToList();
                        if (candidate.Libraries.Count == 0)
                        {
                            // A site without any library is treated like an unresolved one, so it
                            // is not shown.
                            candidate.Error = new RemoteException(RemoteErrorKind.NotFound,
                                "keine zugängliche Dokumentbibliothek");
                        }
                    }
                    catch (RemoteException ex)
                    {
                        // Only RemoteException is caught here; any other exception propagates out
                        // of ForEachAsync and out of PlanAsync.
                        candidate.Error = ex;
                    }
                }).ConfigureAwait(false);
        }

        foreach (Candidate candidate in state.Candidates)
        {
            // Which field counts as resolved depends on the mode in which the candidate was
            // filled.
            var resolved = settings.LibraryMode == LibraryMode.DefaultLibrary
                ? candidate.Target != null
                : candidate.Libraries is { Count: > 0 };
            if (resolved)
            {
                List<PlannedSubFolder>? subs = null;
                // Libraries is only set in all-libraries mode; the name assignment is keyed by
                // DriveId and uses the URL slug as the second label.
                if (candidate.Libraries != null)
                {
                    var names = TeamFolderNames.AssignWithSuffix(
                        candidate.Libraries.Select(l => (l.DriveId, l.DriveName ?? UrlSlug(l.WebUrl), UrlSlug(l.WebUrl))));
                    subs = candidate.Libraries
                        .Select(l => new PlannedSubFolder(l.DriveId, l.DriveName ?? UrlSlug(l.WebUrl),
                            names[l.DriveId], l, null))
                        .ToList();
                }
                // Tag carries the RemoteSite, which AssignNames later casts back to read the URL.
                plan.Shown.Add(new PlannedFolder
                {
                    Key = candidate.Site.Id,
                    Title = candidate.Site.Title.Trim(),
                    Target = candidate.Target,
                    Tag = candidate.Site,
                    Origin = TypeLabel(candidate.Site.Type) + " " + candidate.Site.Url,
                    SubFolders = settings.LibraryMode == LibraryMode.AllLibraries
                        ? subs : []
                });
            }
            else if (existing.ContainsKey(candidate.Site.Id) && ReportedErrors.IsTransient(candidate.Error))
            {
                candidate.Kept = true;
                plan.KeepKeys.Add(candidate.Site.Id);
            }
        }
        return plan;
    }

    /// <summary>Mitgliedschaftsprüfung für Treffer, die schon die Typ- und Musterfilter überstanden haben: ein Abruf
    /// aller Gruppen des Benutzers für die Microsoft-365-Gruppentreffer, je Website eine Prüfung für die übrigen.
    /// Vorübergehende Prüffehler zeigen die Website vorläufig an und werden als Hinweis zusammengefasst.</summary>
    private async Task<(Func<RemoteSite, bool> IsMember, string? Hint)> MembershipAsync(
        List<RemoteSite> candidates, CancellationToken ct)
    {
        string? hint = null;
        IReadOnlySet<string>? groups = null;
        // Groups are fetched only when at least one candidate belongs to a Microsoft 365 group.
        if (candidates.Any(c => c.GroupId != null))
        {
            try
            {
                groups = await _services.Remote.GetMyGroupIdsAsync(ct).ConfigureAwait(false);
            }
            catch (RemoteException ex) when (!ReportedErrors.IsTransient(ex))
            {
                hint = "Gruppenmitgliedschaften nicht lesbar (" + ReportedErrors.ErrorText(ex)
                    + "); Teamwebsites werden ohne Mitgliedschaftsprüfung angezeigt.";
            }
        }
        // Written concurrently by up to four workers, with site ids compared case-insensitively.
        var siteMember = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Incremented with Interlocked because several workers may hit transient errors at the
        // same time.
        int transient = 0;
        // Only sites without a group are checked one by one; group sites are answered from the
        // group set.
        await Parallel.ForEachAsync(candidates.Where(c => c.GroupId == null),
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (site, token) =>
            {
                try
                {
                    siteMember[site.Id] = await _services.Remote.IsSiteMemberAsync(site.Url, token).ConfigureAwait(false);
                }
                catch (RemoteException ex) when (ReportedErrors.IsTransient(ex))
                {
                    Interlocked.Increment(ref transient);
                    siteMember[site.Id] = true; // im Zweifel anzeigen, Prüfung beim nächsten Lauf erneut
                }
                catch (RemoteException)
                {
                    siteMember[site.Id] = false; // übrige Fehler: kein Zugriff
                }
            }).ConfigureAwait(false);
        // Adds the transient count to any group hint. Example: three transient failures give
        // "Mitgliedschaft von 3 Website(s) gerade nicht prüfbar".
        if (transient > 0)
        {
            hint = (hint == null ? "" : hint + " ") + $"Mitgliedschaft von {transient} Website(s) gerade nicht prüfbar; sie bleiben angezeigt.";
        }
        // Example: a group site whose GroupId is not in the fetched set yields false and is
        // hidden. A plain site missing from the dictionary defaults to true.
        return (site => site.GroupId != null
            ? groups == null || groups.Contains(site.GroupId)
            : siteMember.GetValueOrDefault(site.Id, true), hint);
    }

    /// <summary>
    /// Relies on PlanAsync having stored the RemoteSite in Tag; the URL slug is the second label
    /// that AssignWithSuffix receives.
    /// </summary>
    public IReadOnlyDictionary<string, string> AssignNames(IReadOnlyList<PlannedFolder> shown) =>
        TeamFolderNames.AssignWithSuffix(shown.Select(p => (p.Key, p.Title, UrlSlug(((RemoteSite)p.Tag!).Url))));

    public string CollisionSuffix(PlannedFolder folder) => TeamFolderNames.ShortKey(folder.Key);

    public void Report(CollectionPlan plan, CollectionApplyResult result, long ms, Guid corr)
    {
        // Requires a plan produced by this source's PlanAsync, since the cast expects a PlanState.
        var state = (PlanState)plan.State!;
        // Ausgeblendete (nach Typ, nach Filter, über der Höchstzahl) und nicht angezeigte (Bibliothek
        // nicht auflösbar) Websites zählen in die Bilanz; die Bibliotheksordner stehen unter ihrer Website.
        var entries = new List<CollectionEntryOverview>(state.Hidden);
        foreach (Candidate candidate in state.Candidates)
        {
            var type = TypeLabel(candidate.Site.Type);
            // A site counts as shown when the apply result has a folder for it; a kept folder gets
            // the transient error as its reason.
            if (result.Folders.TryGetValue(candidate.Site.Id, out var folder))
            {
                var reason = candidate.Kept
                    ? $"gerade nicht erreichbar ({ReportedErrors.ErrorText(candidate.Error)}); bisheriger Stand bleibt"
                    : "";
                entries.Add(new CollectionEntryOverview(
                    candidate.Site.Title, type, candidate.Site.Id, candidate.Site.Url, folder.FolderName, TeamEntryState.Shown, reason));
                // Library subfolders are sorted by name and become child entries carrying the
                // site's key, so grouping below keeps them with their site.
                foreach (var sub in folder.SubFolders.OrderBy(s => s.FolderName, StringComparer.CurrentCultureIgnoreCase))
                {
                    entries.Add(new CollectionEntryOverview(
                        sub.Title, "Bibliothek", candidate.Site.Id,
                        sub.Target?.WebUrl ?? "",
                        folder.FolderName + "\\" + sub.FolderName,
                        TeamEntryState.Shown, "", IsChild: true));
                }
            }
            else if (plan.Withheld.TryGetValue(candidate.Site.Id, out var text))
            {
                // Zeitweise zurückgehaltene Bibliothek: bisheriger Ordner fehlt, gehört also nicht in „bleiben“.
                entries.Add(new CollectionEntryOverview(
                    candidate.Site.Title, type, candidate.Site.Id, candidate.Site.Url, null, TeamEntryState.Filtered, text));
            }
            else
            {
                // Sites that are neither shown nor withheld are errors; the message names the
                // cause when one was recorded.
                string reasonText = candidate.Error == null
                    ? "Bibliothek nicht auflösbar"
                    : "Bibliothek nicht auflösbar: " + ReportedErrors.ErrorText(candidate.Error) + "; wird im nächsten Intervall erneut versucht";
                entries.Add(new CollectionEntryOverview(
                    candidate.Site.Title, type, candidate.Site.Id, candidate.Site.Url, null, TeamEntryState.Error, reasonText));
            }
        }
        // Sortiert wird am Website-Eintrag (Oberordner, bzw. ebenfalls erste Zeile, wenn gar nicht eingebunden);
        // innerhalb steht der Oberordner vor seinen Bibliotheksordnern.
        _overview = entries
            .GroupBy(o => o.Key, StringComparer.Ordinal)
            .Select(g => (Root: g.First(o => !o.IsChild),
                Children: g.OrderBy(o => o.IsChild).ThenBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase).ToList()))
            .OrderBy(g => g.Root.State == TeamEntryState.Shown ? 0 : g.Root.State == TeamEntryState.Error ? 1 : 2)
            .ThenBy(g => g.Root.Name.Trim(), StringComparer.CurrentCultureIgnoreCase)
            .SelectMany(g => g.Children)
            .ToList();
        // Only site rows count, so library child rows do not inflate the shown number.
        var shown = entries.Count(o => o.State == TeamEntryState.Shown && !o.IsChild);
        var hiddenCount = state.Hidden.Count;
        var notShown = entries.Count(o => o.State == TeamEntryState.Error);
        Counts = (plan.Found, shown, hiddenCount);
        var overLimit = state.Hidden.Count(h => h.State == TeamEntryState.OverLimit);
        // Counted by the text prefix, which MembershipReason guarantees.
        var noMembership = state.Hidden.Count(h => h.Reason.StartsWith(NoMembershipReason, StringComparison.Ordinal));
        HiddenWithoutMembership = noMembership;
        _services.Log.Write(new LogEntry
        {
            Category = LogCategory.CollectionDrive,
            Severity = LogSeverity.Info,
            Operation = "Websites gesucht",
            Result = "OK",
            DriveLetter = _settings.Letter,
            DurationMs = ms,
            CorrelationId = corr,
            Message = $"{plan.Found} Websites gefunden, {shown} angezeigt, {hiddenCount} ausgeblendet " +
                $"({hiddenCount - overLimit - noMembership} durch Typ oder Filter, {noMembership} ohne eigene Mitgliedschaft, " +
                $"{overLimit} über der Höchstzahl), {notShown} nicht angezeigt wegen Fehler." +
                (_hint != null ? " " + _hint : "")
        });
        // Hands over only the sites in the Error state, keyed by site id, each with its name,
        // origin and reason.
        _errors.Report(
            entries.Where(o => o.State == TeamEntryState.Error).ToDictionary(o => o.Key, o => $"Website „{o.Name}“ ({o.Origin}): {o.Reason}."), corr);
    }

    public async Task<(RemoteTarget Target, bool Cached)> ResolveAsync(CollectionFolder folder, CollectionSubFolder? sub,
        bool fresh, CancellationToken ct)
    {
        // A library subfolder skips the store: the site's libraries are always fetched again, and
        // the result is never reported as cached.
        if (sub != null)
        {
            // Bibliotheken der Website neu abrufen; fehlt die Bibliothek, schlägt die Auflösung fehl.
            var libraries = await _services.Remote.GetSiteLibrariesAsync(folder.Key, ct).ConfigureAwait(false);
            return (libraries.FirstOrDefault(l => l.DriveId == sub.Key)
                ?? throw new RemoteException(RemoteErrorKind.NotFound, "Die Bibliothek gibt es auf der Website nicht mehr.", 404), false);
        }
        // A fresh request drops the stored target first, so the remote answer replaces it.
        if (fresh)
        {
            _driveStore.Remove(StoreKey(folder.Key));
        }
        else if (_driveStore.Get(StoreKey(folder.Key)) is { } stored)
        {
            return (stored, true);
        }
        // Reuses the batch call with a single id, so index 0 holds its result.
        var result = (await _services.Remote.ResolveSiteDrivesAsync([folder.Key], ct).ConfigureAwait(false))[0];
        if (result.Value == null)
        {
            // A missing value rethrows the error the batch recorded for this site.
            throw result.Error!;
        }
        _driveStore.Save(StoreKey(folder.Key), result.Value);
        return (result.Value, false);
    }

    /// <summary>
    /// Writes one log entry per loaded folder. When the same library is mounted under several
    /// views, the prefixes of the other letters are listed too.
    /// </summary>
    public void Loaded(CollectionFolder folder, CollectionSubFolder? sub, LibraryScope scope,
        bool cached, long ms, Guid corr) =>
        _services.Log.Write(new LogEntry
        {
            Category = LogCategory.CollectionDrive,
            Severity = LogSeverity.Info,
            Operation = sub == null ? "Website-Ordner geladen" : "Bibliotheksordner geladen",
            Result = "OK",
            DriveLetter = _settings.Letter,
            DriveId = scope.Target.DriveId,
            ItemId = scope.Target.RootItemId,
            TargetUrl = scope.Target.WebUrl,
            LocalPath = $@"{_settings.Letter}:\{folder.FolderName}" + (sub != null ? $@"\{sub.FolderName}" : ""),
            DurationMs = ms,
            CorrelationId = corr,
            Message = $"Website „{folder.Title}“ ({folder.Origin}): " +
                (sub != null ? "Bibliothek „" + sub.Title + "“, " : "Bibliothek " + (cached ? "aus Zwischenspeicher" : "neu aufgelöst") + ", ") +
                $"{scope.Tree.Count:N0} Elemente" +
                (scope.Views.Count > 1
                    ? "; auch eingebunden als " + string.Join(", ", scope.Views.Where(v => v.Letter != _settings.Letter).Select(v => v.LocalPrefix))
                    : "") + "."
        });

    /// <summary>
    /// Example: one folder and two error entries give "1 Website-Ordner · 2 Website(s) nicht
    /// eingebunden (siehe Übersicht)".
    /// </summary>
    public string FoldersText(IReadOnlyList<CollectionFolder> folders)
    {
        var notShown = _overview.Count(o => o.State == TeamEntryState.Error);
        return (folders.Count == 1 ? "1 Website-Ordner" : $"{folders.Count} Website-Ordner") +
            (notShown > 0 ? $" · {notShown} Website(s) nicht eingebunden (siehe Übersicht)" : "");
    }

    /// <summary>
    /// Puts the overview and the hint from the latest plan run and Report into the status without
    /// changing its other fields.
    /// </summary>
    public DriveStatus Decorate(DriveStatus status) => status with { Entries = _overview, Hint = _hint };
}
