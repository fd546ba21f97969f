/*
 * Turns the items of a configured SharePoint list into the folders of one collection drive.
 * PlanAsync queries the list with the site, list, person, URL and title fields plus optional extra
 * CAML, and accepts only items whose URL is an absolute https link on a sharepoint.com host. For
 * each accepted item it reuses a target cached in TeamDriveStore, or resolves the URL in parallel
 * and caches the result. It then builds planned folders, and keeps existing folders whose
 * resolution failed transiently. Report needs the plan from this PlanAsync, because it reads the
 * candidates from the plan's PlanState to build Overview, write log entries and report errors.
 * ResolveAsync and AssignNames rely on the plan's folder keys and tags.
 */
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using System.Security.Cryptography;
using System.Text;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Listen-Laufwerk: die in der <c>List</c>-Konfiguration gewählte Website-Liste ist die Quelle.
/// Je Eintrag den angemeldeten Benutzer im Personenfeld, ein SharePoint-URL-Feld und ein Titelfeld.
/// </summary>
public sealed class ListSource : ICollectionSource
{
    private readonly MountServices _services;
    /// <summary>
    /// Holds resolved targets under StoreKey keys, so PlanAsync and ResolveAsync share cached
    /// resolutions, including across sessions.
    /// </summary>
    private readonly TeamDriveStore _driveStore;
    private readonly ReportedErrors _errors;

    public ListSource(ListSourceSettings settings, MountServices services)
    {
        Settings = settings;
        _services = services;
        _driveStore = new TeamDriveStore(services.JournalDatabase);
        // The drive letter is read through a lambda, so after Apply swaps Settings the current
        // letter is used.
        _errors = new ReportedErrors(services.Log, LogCategory.CollectionDrive, () => Settings.Letter,
            "Listeneintrag nicht eingebunden", "Listeneintrag wieder eingebunden");
        // These texts are built once from the constructor's settings; a later Apply does not
        // rebuild them.
        Texts = new CollectionTexts
        {
            Kind = "SharePoint-Liste", DriveNoun = "Listen-Laufwerk", StatusUrl = $"{settings.SiteUrl} › {settings.List}",
            Category = LogCategory.CollectionDrive, StartedOperation = "SharePoint-Liste gestartet",
            AccessDeniedText = $"Die Liste „{settings.List}“ ({settings.SiteUrl}) kann nicht gelesen werden: kein Zugriff bzw. " +
                               $"fehlende Berechtigung AllSites.Read/AllSites.Write in der App-Registrierung. Das Laufwerk " +
                               $"{settings.Letter}: wird nicht eingebunden.",
            RefreshOperation = "Liste abfragen",
            RefreshFailedText = $"Die Liste „{settings.List}“ konnte nicht abgefragt werden; die bisherigen Ordner bleiben.",
            RemovedReasons = "Eintrag entfernt, Benutzer nicht mehr im Personenfeld, URL geändert, Titel geändert oder kein Zugriff mehr",
            FolderNounDative = "Ordnern",
            LetterConflictEventId = EventIds.ListSourceLetterConflict, FailedEventId = EventIds.ListSourceFailed,
        };
    }

    public ListSourceSettings Settings { get; private set; }
    public CollectionTexts Texts { get; }
    public TimeSpan RefreshInterval => TimeSpan.FromMinutes(Settings.RefreshMinutes);
    /// <summary>
    /// Returns null when the interval equals the default, so only a value that differs from the
    /// default counts as explicit.
    /// </summary>
    public int? ExplicitRefreshMinutes => Settings.RefreshMinutes == ListSourceSettings.DefaultRefreshMinutes
        ? null : Settings.RefreshMinutes;
    public string SettingsSource => Settings.Source;

    /// <summary>Übersicht nach der Planung: welcher Eintrag einen Ordner liefert und welcher nicht — mit Grund.</summary>
    public IReadOnlyList<CollectionEntryOverview> Overview { get; private set; } = [];

    /// <summary>XML der zuletzt abgesetzten CAML-Abfrage (gesammelt für das Protokoll im Fehlerfall).</summary>
    public string? LastViewXml { get; private set; }

    /// <summary>
    /// Replaces Settings and returns true only when the fingerprint differs; an equal fingerprint
    /// leaves everything unchanged.
    /// </summary>
    public bool Apply(ListSourceSettings settings)
    {
        if (settings.Fingerprint == Settings.Fingerprint) return false;
        Settings = settings;
        return true;
    }

    public string SettingsText =>
        $"Website {Settings.SiteUrl}, Liste „{Settings.List}“, Personenfeld {Settings.PersonField}, URL-Feld {Settings.UrlField}, " +
        $"Titelfeld {Settings.TitleField}" + (Settings.ExtraCaml is null ? "" : ", mit CAML-Zusatzfilter") +
        $", Aktualisierung alle {Settings.RefreshMinutes} Minuten";

    /// <summary>
    /// Schlüssel des Verzeichniseintrags aus Liste, Eintrag und einem Fingerabdruck der URL.
    /// </summary>
    private static string StoreKey(string listId, int itemId, string url)
    {
        // Takes the SHA-256 hash of the trimmed URL's UTF-8 bytes as uppercase hex and keeps the
        // first 16 characters, giving a key such as "list:L1:7:<16 hex>". A changed URL therefore
        // gets a new key and misses the old cached target.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url.Trim())))[..16];
        return $"list:{listId}:{itemId}:{hash}";
    }

    public async Task<CollectionPlan> PlanAsync(
        IReadOnlyDictionary<string, CollectionFolder> existing, Guid corr, CancellationToken ct)
    {
        // Reads Settings into a local once, so an Apply during the awaits cannot mix two settings
        // within one plan.
        ListSourceSettings settings = Settings;
        ListQueryResult query = await _services.Remote.QueryListItemsAsync(
            new ListQuery(settings.SiteUrl, settings.List, settings.PersonField, settings.UrlField, settings.TitleField,
                settings.ExtraCaml), ct).ConfigureAwait(false);
        // Stored before any item is processed, so Report can write the query to the debug log.
        LastViewXml = query.ViewXml;

        // Found counts every returned item, including those that later get a problem or fail to
        // resolve.
        var plan = new CollectionPlan { Found = query.Items.Count };
        var state = new PlanState { ListTitle = query.ListTitle };
        plan.State = state;
        foreach (RemoteListItem item in query.Items)
        {
            // The candidate key is "listId:itemId" without the URL hash. ResolveAsync recovers the
            // list id from it by cutting at the last colon.
            var candidate = new Candidate(item, $"{query.ListId}:{item.Id}");
            state.Candidates.Add(candidate);
            if (string.IsNullOrWhiteSpace(item.Url))
            {
                candidate.Problem = $"URL-Feld „{settings.UrlField}“ ist leer";
                continue;
            }
            if (!Uri.TryCreate(item.Url, UriKind.Absolute, out Uri? url)
                || url.Scheme != Uri.UriSchemeHttps || !url.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase))
            {
                // Kein SharePoint-Online-Link: wird nicht aufgelöst, nur als Problem vermerkt.
                candidate.Problem = $"„{item.Url}“ ist keine SharePoint-Online-URL";
                continue;
            }
            // Das zuletzt (auch sitzungsübergreifend) bekannte Ziel aus dem Verzeichnis.
            candidate.Target = _driveStore.Get(StoreKey(query.ListId, item.Id, item.Url));
        }

        // Resolves only candidates that have neither a cached target nor a problem, with at most
        // four at a time. Each call writes only to its own candidate.
        await Parallel.ForEachAsync(
            state.Candidates.Where(c => c.Target is null && c.Problem is null).ToList(), new ParallelOptions
            {
                MaxDegreeOfParallelism = 4,
                CancellationToken = ct,
            },
            async (c, token) =>
            {
                // Only RemoteException is caught and kept on the candidate; any other exception,
                // including cancellation, ends PlanAsync.
                try
                {
                    c.Target = await _services.Remote.ResolveEntryUrlAsync(c.Item.Url!, token).ConfigureAwait(false);
                    // The target is cached under the key that includes the URL hash, so the next
                    // plan for the same URL skips the remote call.
                    _driveStore.Save(StoreKey(query.ListId, c.Item.Id, c.Item.Url!), c.Target);
                }
                catch (RemoteException ex)
                {
                    c.Error = ex;
                }
            }).ConfigureAwait(false);

        foreach (Candidate candidate in state.Candidates)
        {
            if (candidate.Target is not null)
            {
                // Tag carries the list item, which AssignNames casts for the URL slug and
                // ResolveAsync needs to resolve again.
                plan.Shown.Add(new PlannedFolder
                {
                    Key = candidate.Key,
                    Title = candidate.Title,
                    Target = candidate.Target,
                    Tag = candidate.Item,
                    Origin = $"{query.ListTitle}, Eintrag {candidate.Item.Id}",
                    SubFolders = [],
                });
                continue;
            }
            // Nur nicht eingebunden: kommt der Ordner aus einem früheren Versuch und fällt der Eintrag wegen einer
            // vorübergehenden Störung aus, bleibt er am Leben. Fehlt der Eintrag inzwischen, fliegt der Ordner weg;
            // auch ein Problem beim Eintrag selbst (keine SharePoint-Adresse) räumt den Ordner ab.
            if (existing.ContainsKey(candidate.Key) && candidate.Problem is null && ReportedErrors.IsTransient(candidate.Error))
            {
                // Kept tells Report to show the "not reachable" text instead of a URL for this
                // folder.
                candidate.Kept = true;
                plan.KeepKeys.Add(candidate.Key);
            }
        }
        // Candidates that are neither shown nor kept are absent from the plan.
        return plan;
    }

    /// <summary>
    /// Names come from the title, with a slug of the item's URL for disambiguation; a null URL
    /// becomes an empty slug. The cast requires tags set by this source's PlanAsync.
    /// </summary>
    public IReadOnlyDictionary<string, string> AssignNames(IReadOnlyList<PlannedFolder> shown) =>
        TeamFolderNames.AssignWithSuffix(shown.Select(p =>
            (p.Key, p.Title, SiteSearchSource.UrlSlug(((RemoteListItem)p.Tag!).Url ?? ""))));

    public string CollisionSuffix(PlannedFolder folder) => TeamFolderNames.ShortKey(folder.Key);

    public void Report(CollectionPlan plan, CollectionApplyResult result, long ms, Guid corr)
    {
        // The cast fails unless the plan came from this class's PlanAsync.
        var state = (PlanState)plan.State!;
        var overview = new List<CollectionEntryOverview>();
        foreach (Candidate c in state.Candidates)
        {
            string origin = $"{state.ListTitle}, Eintrag {c.Item.Id}";
            // There are three outcomes: a folder in the result is Shown, a withheld key is
            // Filtered with its withheld reason, and every other candidate is an Error.
            if (result.Folders.TryGetValue(c.Key, out CollectionFolder? folder))
            {
                string url = c.Kept
                    ? $"gerade nicht erreichbar ({ReportedErrors.ErrorText(c.Error)}); bisheriger Stand bleibt"
                    : c.Target?.WebUrl ?? "";
                overview.Add(new CollectionEntryOverview(c.Title, "Listeneintrag", c.Key, origin, folder.FolderName, TeamEntryState.Shown, url, false));
            }
            else if (plan.Withheld.TryGetValue(c.Key, out string? withheld))
            {
                overview.Add(new CollectionEntryOverview(c.Title, "Listeneintrag", c.Key, origin, null, TeamEntryState.Filtered, withheld, false));
            }
            else
            {
                // A problem text takes precedence over the resolution error. A candidate with
                // neither, such as a kept candidate missing from the result, gets the generic
                // text.
                string reason = c.Problem
                    ?? (c.Error is not null ? $"URL nicht auflösbar: {ReportedErrors.ErrorText(c.Error)}" : "URL nicht auflösbar");
                overview.Add(new CollectionEntryOverview(c.Title, "Listeneintrag", c.Key,
                    $"{origin}{(c.Item.Url is null ? "" : ", " + c.Item.Url)}", null, TeamEntryState.Error, reason, false));
            }
        }

        // Shown entries come first, because false sorts before true; entries are then ordered by
        // name, ignoring case, in the current culture.
        Overview = [.. overview.OrderBy(o => o.State != TeamEntryState.Shown)
            .ThenBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase)];
        int shown = overview.Count(o => o.State == TeamEntryState.Shown);
        int notShown = overview.Count - shown;
        _services.Log.Write(new LogEntry
        {
            Category = LogCategory.CollectionDrive,
            Severity = LogSeverity.Info,
            Operation = "Liste abgefragt",
            Result = "OK",
            DriveLetter = Settings.Letter,
            DurationMs = ms,
            CorrelationId = corr,
            TargetUrl = Settings.SiteUrl,
            Message = $"Liste „{state.ListTitle}“: {plan.Found} Einträge für den angemeldeten Benutzer, {shown} angezeigt, {notShown} " +
                      $"nicht angezeigt (URL leer bzw. nicht auflösbar).",
        });
        // The CAML XML is logged only when debug logging is on and a query has run.
        if (_services.Log.DebugEnabled && LastViewXml is not null)
            _services.Log.Write(new LogEntry
            {
                Category = LogCategory.CollectionDrive,
                Severity = LogSeverity.Debug,
                Operation = "CAML-Abfrage",
                Result = "OK",
                DriveLetter = Settings.Letter,
                CorrelationId = corr,
                Message = LastViewXml,
            });

        // Only Error entries are passed on, as a map from key to message, for the error tracking
        // built in the constructor.
        _errors.Report(overview.Where(o => o.State == TeamEntryState.Error)
            .ToDictionary(o => o.Key, o => $"„{o.Name}“ ({o.Origin}): {o.Reason}."), corr);
    }

    public async Task<(RemoteTarget Target, bool Cached)> ResolveAsync(
        CollectionFolder folder, CollectionSubFolder? sub, bool fresh, CancellationToken ct)
    {
        // A folder whose tag is not a list item is reported as NotFound rather than resolved.
        if (folder.Tag is not RemoteListItem item)
            throw new RemoteException(RemoteErrorKind.NotFound, "Listeneintrag unbekannt.");
        // Cuts the ":itemId" suffix from the folder key to get the list id; for example "L1:42"
        // becomes "L1", matching the list id used in StoreKey during planning.
        string lid = folder.Key[..folder.Key.LastIndexOf(':')];
        string key = StoreKey(lid, item.Id, item.Url ?? "");
        // fresh drops the cached entry and forces a remote resolution; otherwise a cached target
        // is returned with Cached set to true.
        if (fresh)
            _driveStore.Remove(key);
        else if (_driveStore.Get(key) is { } cached)
            return (cached, true);
        // After a remote resolution the target is cached again and returned with Cached set to
        // false.
        RemoteTarget target = await _services.Remote.ResolveEntryUrlAsync(item.Url!, ct).ConfigureAwait(false);
        _driveStore.Save(key, target);
        return (target, false);
    }

    public void Loaded(CollectionFolder folder, CollectionSubFolder? sub, LibraryScope scope, bool cached, long ms, Guid corr)
    {
        // Other drive letters that use the same library are appended only when the scope has more
        // than one view.
        _services.Log.Write(new LogEntry
        {
            Category = LogCategory.CollectionDrive,
            Severity = LogSeverity.Info,
            Operation = "Listenordner geladen",
            Result = "OK",
            DriveLetter = Settings.Letter,
            DriveId = scope.Target.DriveId,
            ItemId = scope.Target.RootItemId,
            TargetUrl = scope.Target.WebUrl,
            LocalPath = $@"{Settings.Letter}:\{folder.FolderName}",
            DurationMs = ms,
            CorrelationId = corr,
            Message = $"„{folder.Title}“ ({folder.Origin}): Bibliothek „{scope.Target.DriveName}“ " +
                      $"{(cached ? "aus Zwischenspeicher" : "neu aufgelöst")}, {scope.Tree.Count:N0} Elemente" +
                      (scope.Views.Count > 1 ? "; auch eingebunden als " +
                          string.Join(", ", scope.Views.Where(v => v.Letter != Settings.Letter).Select(v => v.LocalPrefix)) : "") + ".",
        });
    }

    public string FoldersText(IReadOnlyList<CollectionFolder> folders)
    {
        // Counts only Error entries from the last Report; Filtered entries do not add to the "not
        // mounted" note.
        int notShown = Overview.Count(o => o.State == TeamEntryState.Error);
        return (folders.Count == 1 ? "1 Ordner" : $"{folders.Count} Ordner")
            + (notShown > 0 ? $" · {notShown} Eintrag/Einträge nicht eingebunden (siehe Übersicht)" : "");
    }

    public DriveStatus Decorate(DriveStatus status) => status with { Entries = Overview };

    /// <summary>
    /// Mutable planning state for one list item, filled by PlanAsync and read by Report.
    /// </summary>
    private sealed class Candidate(RemoteListItem item, string key)
    {
        public RemoteListItem Item { get; } = item;
        public string Key { get; } = key;
        /// <summary>
        /// Falls back to "Eintrag &lt;id&gt;" when the item's title is blank.
        /// </summary>
        public string Title => string.IsNullOrWhiteSpace(Item.Title) ? $"Eintrag {Item.Id}" : Item.Title.Trim();
        public RemoteTarget? Target { get; set; }
        public RemoteException? Error { get; set; }
        public string? Problem { get; set; }
        public bool Kept { get; set; }
    }

    /// <summary>
    /// Carried from PlanAsync to Report through plan.State.
    /// </summary>
    private sealed class PlanState
    {
        public readonly List<Candidate> Candidates = [];
        public string ListTitle = "";
    }
}
