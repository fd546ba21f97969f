/*
 * Connects a remote-drive abstraction to Microsoft Graph and the SharePoint REST API. It resolves
 * browser addresses, groups, Teams channels and sites into drive targets, reads delta pages and
 * folder listings, downloads whole files or byte ranges, and uploads through the transfer
 * library's uploader and downloader. It also creates, moves and deletes items, searches site
 * collections and queries list items. Graph and SharePoint REST calls use the `_api` client, while
 * pre-authenticated download and upload addresses use `_download`. JSON responses are cloned out
 * of their documents, and failures become `RemoteException` through `ToException` or
 * `SpException`. State that lives across calls is the range-source cache and the cached root-site
 * address.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Telemetry;
using ELNERIA.Transfer;

namespace LorvaLin.Drive.SharePoint;

/// <summary>
/// Microsoft-365-Adapter über Microsoft Graph (Listing, Delta, Download per
/// @microsoft.graph.downloadUrl, Ordner anlegen, Upload-Session, Move, Delete,
/// Teams und Kanäle, Websitesuche) und die SharePoint-REST-API
/// (Versionierung, Berechtigungen, Listen). Die HTTP-Schicht erkennt
/// Conflict/PreconditionFailed/Locked/Insufficient Storage.
/// </summary>
public sealed class GraphDriveService : IRemoteDriveService, IDisposable
{
    /// <summary>
    /// Relative request paths resolve against this base. Absolute addresses such as nextLink,
    /// deltaLink or SharePoint `/_api` URLs are used as given, because `HttpClient` ignores
    /// `BaseAddress` for an absolute request URI.
    /// </summary>
    private const string GraphBase = "https://graph.microsoft.com/v1.0/";
    /// <summary>
    /// Field set for single items, delta pages, created folders and moved items. It includes
    /// `deleted` and `root` so that `ToItem` can mark deleted entries and the drive root, and
    /// `file` so that it can read the quickXorHash.
    /// </summary>
    private const string ItemSelect = "id,name,size,file,folder,parentReference,eTag,cTag,createdDateTime,lastModifiedDateTime,lastModifiedBy,deleted,root";
    /// <summary>
    /// Smaller field set used only by `ListChildrenAsync`. It has no `parentReference`, `file` or
    /// `lastModifiedBy`, so listed items get their `ParentId` set by the caller and carry no
    /// `QuickXorHash` or modifier ID.
    /// </summary>
    private const string ListSelect = "id,name,size,folder,eTag,cTag,createdDateTime,lastModifiedDateTime";
    /// <summary>
    /// Paging in `SearchSitesAsync` stops once `startrow` reaches this value. With 500 rows per
    /// page, that is at most ten search requests.
    /// </summary>
    internal const int SearchRowLimit = 5000;
    /// <summary>
    /// Also reused by `QueryListItemsAsync` as its short-page threshold: a page with fewer rows
    /// ends the loop.
    /// </summary>
    private const int SearchPageSize = 500;

    /// <summary>
    /// Client for every Graph and SharePoint REST call. In the public constructor it sits on the
    /// authentication handler, which adds a token per host in front of the shared throttling
    /// handler.
    /// </summary>
    private readonly HttpClient _api;
    /// <summary>
    /// Client without a base address, for pre-authenticated download and upload URLs. In the public
    /// constructor it starts directly at the throttling handler, so no token is added but the same
    /// concurrency slots apply.
    /// </summary>
    private readonly HttpClient _download;
    /// <summary>
    /// Built by `CreateTransfer` in both constructors, so after construction they are never null.
    /// </summary>
    private readonly GraphUploader _uploader;
    private readonly GraphDownloader _downloader;
    /// <summary>
    /// Filled by `RootSiteUrlAsync` on first use, with its trailing slash removed, and never reset
    /// for the lifetime of the instance.
    /// </summary>
    private string? _rootSiteUrl;

    /// <summary>Obergrenze der Wartezeit zwischen Wiederholungen gedrosselter Teilanfragen in BatchGetAsync.</summary>
    internal TimeSpan BatchRetryDelayCap { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Constructor taking an external handler. Both clients share the given handler with
    /// `disposeHandler: false`, so `Dispose` leaves the handler to the caller, and no
    /// authentication, throttling or User-Agent is added. Without a transfer options object,
    /// default options are used.
    /// </summary>
    internal GraphDriveService(HttpMessageHandler handler, TransferOptions? transfer = null)
    {
        _api = new HttpClient(handler, disposeHandler: false) { BaseAddress = new Uri(GraphBase) };
        _download = new HttpClient(handler, disposeHandler: false);
        (_uploader, _downloader) = CreateTransfer(transfer ?? new TransferOptions(), null);
    }

    /// <summary>
    /// Dienst für den Agent: Anfragen tragen das Token für ihren Host, teilen sich
    /// <paramref name="maxConcurrentRequests"/> Plätze und werden bei Drosselung nach Retry-After
    /// wiederholt; jede Drosselung geht an <paramref name="onThrottle"/>. Die vorab authentifizierten
    /// Download- und Upload-Adressen gehen ohne Token über dieselben Plätze.
    /// </summary>
    public GraphDriveService(ITokenProvider tokens, Action<TimeSpan?>? onThrottle, int maxConcurrentRequests,
        TransferEngine? transfer)
    {
        // Handler order for outgoing requests is authentication, then throttling, then metrics,
        // then sockets. One throttling instance serves both clients, so `maxConcurrentRequests`
        // limits Graph calls and transfer-URL calls together.
        ThrottlingHandler throttling = new(maxConcurrentRequests, onThrottle)
        {
            InnerHandler = new MetricsHandler { InnerHandler = NewSocketsHandler() },
        };
        // `_api` owns the handler chain it was given. `_download` below is created with
        // `disposeHandler: false`, so disposing it does not tear down the throttling handler that
        // `_api` also uses.
        _api = new HttpClient(new AuthenticationHandler(tokens) { InnerHandler = throttling })
        {
            BaseAddress = new Uri(GraphBase),
        };
        // Requests on this client skip the authentication handler, because it starts at the
        // throttling handler.
        _download = new HttpClient(throttling, disposeHandler: false);
        // The same agent string goes on both clients, so metadata calls and pre-authenticated
        // transfers identify themselves alike.
        _api.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
        _download.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
        (_uploader, _downloader) = CreateTransfer(transfer?.Options ?? new TransferOptions(), transfer);
    }

    // UB.Transfer-Bausteine aufbauen; Fehlerantworten werden über ToException übersetzt.
    private (GraphUploader, GraphDownloader) CreateTransfer(TransferOptions options, TransferEngine? engine)
    {
        // The uploader receives both clients, plus the engine's upload component and metrics when
        // an engine is given (null otherwise). Failed HTTP responses inside the uploader are
        // converted with `ToException`, so upload errors carry the same `RemoteErrorKind` values
        // as every other call here.
        GraphUploader uploader = new(_api, _download, options, engine?.Upload, engine?.Metrics,
            async (r, what, ct) => await ToException(r, what, ct).ConfigureAwait(false));
        // `ChunkStarting` returns a timer state that the uploader hands back to `ChunkFinished`.
        // Both lambdas are static and capture nothing from the instance.
        uploader.ChunkStarting = static () => Steps.Start();
        // The step is ended only when the handed-back state really is a `StepTimer`. The session
        // chunk counter rises only for chunks that finished successfully.
        uploader.ChunkFinished = static (state, ok) =>
        {
            if (state is StepTimer step)
            {
                Steps.End(Step.UploadChunk, ref step);
            }

            if (ok)
            {
                Telemetry.Session.Chunk();
            }
        };
        // The downloader is given only the token-free client, because it reads from
        // pre-authenticated download URLs resolved through `_api` first. Its HTTP errors go
        // through the same `ToException` mapping.
        GraphDownloader downloader = new(_download, engine?.Download, 5,
            async (r, what, ct) => await ToException(r, what, ct).ConfigureAwait(false));
        return (uploader, downloader);
    }

    /// <summary>
    /// Sent as the User-Agent header on both clients by the public constructor. The product version
    /// is appended at the end.
    /// </summary>
    internal static string UserAgent =>
        "ISV|dorsaria|LorvaLin.Drive/" + ProductInfo.Version;

    /// <summary>
    /// Socket handler at the bottom of the public pipeline. Pooled connections are replaced after
    /// five minutes, gzip and deflate bodies are decompressed, and at most eight connections are
    /// opened per server.
    /// </summary>
    private static SocketsHttpHandler NewSocketsHandler() => new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        MaxConnectionsPerServer = 8,
    };

    /// <summary>SharePoint-Browseradresse → Ziel (Dokumentbibliothek oder Ordner darin).</summary>
    public async Task<RemoteTarget> ResolveAsync(string browserUrl, CancellationToken ct)
    {
        // Each site-path candidate from the parsed URL is tried in order. For a site that
        // resolves, its drives are listed, and the first drive whose unescaped `webUrl` equals the
        // full address, or is a prefix of it followed by '/', becomes the target.
        SharePointUrl parsed = SharePointUrl.Parse(browserUrl);
        // Rebuilt from the parsed host and path, so it can be compared case-insensitively with the
        // unescaped drive addresses below.
        string fullUrl = $"https://{parsed.Host}{parsed.FullPath}";
        RemoteException? lastError = null;
        foreach (string sitePath in parsed.SitePathCandidates)
        {
            JsonElement site;
            try
            {
                // An empty candidate addresses the host's root site. Otherwise each path segment
                // is escaped and the path is appended after a colon.
                site = await GetJsonAsync(sitePath.Length > 0
                    ? $"sites/{parsed.Host}:{EscapePath(sitePath)}?$select=id,webUrl"
                    : $"sites/{parsed.Host}?$select=id,webUrl", ct).ConfigureAwait(false);
            }
            catch (RemoteException ex) when (ex.Kind is RemoteErrorKind.NotFound or RemoteErrorKind.AccessDenied)
            {
                // Only the first NotFound or AccessDenied error is kept. It is thrown at the end
                // when no candidate leads to a matching drive, and any other error kind propagates
                // immediately.
                lastError ??= ex;
                continue;
            }
            string siteId = site.GetProperty("id").GetString()!;
            string siteUrl = site.GetProperty("webUrl").GetString()!;

            JsonElement drives = await GetJsonAsync(
                $"sites/{siteId}/drives?$select=id,name,webUrl,driveType", ct).ConfigureAwait(false);
            foreach (JsonElement drive in drives.GetProperty("value").EnumerateArray())
            {
                // Unescaping turns %20 and similar codes back into characters, so a library name
                // with spaces matches the parsed browser path. The trailing slash is trimmed
                // before the prefix test.
                string webUrl = Uri.UnescapeDataString(drive.GetProperty("webUrl").GetString()!).TrimEnd('/');
                // Requiring '/' after the prefix stops a library `.../Docs` from matching an
                // address inside `.../Docs2`.
                if (!string.Equals(fullUrl, webUrl, StringComparison.OrdinalIgnoreCase)
                    && !fullUrl.StartsWith(webUrl + "/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string driveId = drive.GetProperty("id").GetString()!;
                string relative = fullUrl[webUrl.Length..].Trim('/');
                JsonElement driveItem = await GetJsonAsync(relative.Length == 0
                    ? $"drives/{driveId}/root?$select=id,webUrl,folder"
                    : $"drives/{driveId}/root:/{EscapePath(relative)}?$select=id,webUrl,folder", ct)
                    .ConfigureAwait(false);
                // The item must carry a folder facet. An address that points to a file inside the
                // library ends the whole resolution with NotFound, without trying further
                // candidates.
                if (!driveItem.TryGetProperty("folder", out _))
                {
                    throw new RemoteException(RemoteErrorKind.NotFound,
                        "Die URL zeigt auf eine Datei, nicht auf eine Bibliothek oder einen Ordner.");
                }
                string? listId = null;
                try
                {
                    // Any `RemoteException` here is swallowed. The target is still returned with a
                    // null `ListId`, which later makes `GetVersioningAsync` throw and
                    // `CanWriteAsync` return null.
                    listId = (await GetJsonAsync(
                        $"drives/{driveId}/list?$select=id", ct).ConfigureAwait(false))
                        .GetProperty("id").GetString();
                }
                catch (RemoteException)
                {
                    // ohne Listenzugriff bleibt die Listen-ID leer
                }
                // The first matching drive of the first site that has one wins. A site with no
                // matching drive lets the loop move on to the next candidate.
                return new RemoteTarget
                {
                    DriveId = driveId,
                    RootItemId = driveItem.GetProperty("id").GetString()!,
                    WebUrl = driveItem.GetProperty("webUrl").GetString()!,
                    SiteUrl = siteUrl,
                    ListId = listId,
                    DriveName = drive.TryGetProperty("name", out JsonElement name) ? name.GetString() : null,
                };
            }
        }
        // A stored NotFound or AccessDenied error from an earlier candidate takes precedence over
        // the generic NotFound message. This holds even if a later site resolved but had no
        // matching drive.
        throw lastError ?? new RemoteException(RemoteErrorKind.NotFound,
            "Zu dieser URL wurde keine Dokumentbibliothek gefunden.");
    }

    // ------------------------------------------------------------------ Delta / Download

    /// <inheritdoc />
    public async Task<DeltaResult> GetDeltaAsync(string driveId, string? deltaLink, CancellationToken ct)
    {
        // Pages are followed via nextLink, and all items are collected until a page carries a
        // deltaLink. Without a stored link, enumeration starts at the root with `ItemSelect`, and
        // the result is flagged as a full resync.
        List<RemoteItem> items = new();
        string next = deltaLink ?? $"drives/{driveId}/root/delta?$select={ItemSelect}";
        string? final = null;
        while (true)
        {
            JsonElement page;
            try
            {
                // Any 410 while a stored link is in use, including on a later nextLink page,
                // becomes ResyncRequired. On a fresh enumeration a 410 propagates unchanged.
                page = await GetJsonAsync(next, ct).ConfigureAwait(false);
            }
            catch (RemoteException ex) when (ex.StatusCode == 410 && deltaLink is not null)
            {
                // 410 Gone: Token abgelaufen, vollständiger Abgleich erforderlich
                throw new RemoteException(RemoteErrorKind.ResyncRequired,
                    "Delta-Token abgelaufen, vollständiger Abgleich erforderlich.", 410, ex);
            }
            foreach (JsonElement e in page.GetProperty("value").EnumerateArray())
            {
                items.Add(ToItem(e));
            }
            // A page with neither nextLink nor deltaLink makes `GetProperty` throw
            // `KeyNotFoundException`.
            if (page.TryGetProperty("@odata.nextLink", out JsonElement nextLink))
            {
                next = nextLink.GetString()!;
                continue;
            }
            final = page.GetProperty("@odata.deltaLink").GetString()!;
            break;
        }
        // The returned link is the final page's deltaLink, to be passed back as `deltaLink` on the
        // next call.
        return new DeltaResult(items, final, FullResync: deltaLink is null);
    }

    /// <inheritdoc />
    public async Task<RemoteItem> GetItemAsync(string driveId, string itemId, CancellationToken ct)
    {
        // `ItemSelect` adds `parentReference`, hashes and the deleted and root facets needed by
        // `ToItem`.
        JsonElement e = await GetJsonAsync($"drives/{driveId}/items/{itemId}?$select={ItemSelect}", ct)
            .ConfigureAwait(false);
        return ToItem(e);
    }

    /// <inheritdoc />
    public async Task<string> DownloadAsync(string driveId, string itemId, Stream destination,
        IProgress<long>? progress, CancellationToken ct)
    {
        // The downloader gets a callback that resolves the current source. The callback reads the
        // item without `$select`, takes its eTag, download URL annotation and size, and returns
        // them as a `DownloadSource`. The string result is whatever the downloader returns.
        return await _downloader.DownloadAsync(async token =>
        {
            JsonElement item = await GetJsonAsync($"drives/{driveId}/items/{itemId}", token).ConfigureAwait(false);
            string? etag = item.TryGetProperty("eTag", out JsonElement e) ? e.GetString() : null;
            // Without the download URL annotation, nothing can be fetched, so this is reported as
            // AccessDenied rather than as a missing item.
            if (!item.TryGetProperty("@microsoft.graph.downloadUrl", out JsonElement url))
            {
                throw new RemoteException(RemoteErrorKind.AccessDenied,
                    "Graph liefert keine Download-URL (fehlende Leseberechtigung?).");
            }
            // Size stays null unless the value is a JSON number, so the downloader may receive an
            // unknown length.
            long? size = item.TryGetProperty("size", out JsonElement s) && s.ValueKind == JsonValueKind.Number
                ? s.GetInt64()
                : null;
            return new DownloadSource(new Uri(url.GetString()!), etag, size);
        }, destination, progress, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<long?> GetQuotaRemainingAsync(string driveId, CancellationToken ct)
    {
        JsonElement drive = await GetJsonAsync($"drives/{driveId}?$select=quota", ct).ConfigureAwait(false);
        // Null when the drive has no `quota` object, or when `remaining` is absent or not a
        // number.
        return drive.TryGetProperty("quota", out JsonElement quota)
            && quota.TryGetProperty("remaining", out JsonElement remaining)
            && remaining.ValueKind == JsonValueKind.Number
            ? remaining.GetInt64()
            : null;
    }

    /// <summary>
    /// Cache of resolved range sources, keyed "driveId/itemId". Each entry holds the source (URL,
    /// server eTag, size), the eTag the caller expected, the quickXorHash (or an empty string) and
    /// the time it was resolved. Keys are compared ordinally, so drive and item IDs must match
    /// exactly.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DownloadSource Source, string ETag, string QuickXorHash, DateTime Used)>
        _rangeSources = new(StringComparer.Ordinal);

    /// <summary>Wie lange eine aufgelöste Download-URL für Bereichszugriffe genutzt wird (sie verfällt nach etwa 60 min).</summary>
    private static readonly TimeSpan RangeSourceLifetime = TimeSpan.FromMinutes(30);

    /// <inheritdoc />
    public async Task<RemoteRange> DownloadRangeAsync(string driveId, string itemId, string expectedETag,
        long offset, long length, Stream destination, CancellationToken ct)
    {
        string key = driveId + "/" + itemId;
        // The source is re-resolved when there is no entry, when the caller now expects a
        // different eTag, or when more than 30 minutes have passed since resolution. `Used` is set
        // only at resolution, not on reuse.
        if (!_rangeSources.TryGetValue(key, out var known) || known.ETag != expectedETag
            || DateTime.UtcNow - known.Used > RangeSourceLifetime)
        {
            JsonElement item = await GetJsonAsync($"drives/{driveId}/items/{itemId}", ct).ConfigureAwait(false);
            RemoteItem meta = ToItem(item);
            // A missing server eTag becomes an empty string. The comparison is delegated to
            // `GraphDownloader.SameVersion`, and a mismatch stops the read with 412 before any
            // bytes are requested.
            string etag = meta.ETag ?? "";
            if (!GraphDownloader.SameVersion(etag, expectedETag))
            {
                throw new RemoteException(RemoteErrorKind.PreconditionFailed,
                    "Die Datei wurde seit dem Öffnen verändert.", 412);
            }
            if (!item.TryGetProperty("@microsoft.graph.downloadUrl", out JsonElement url))
            {
                throw new RemoteException(RemoteErrorKind.AccessDenied,
                    "Graph liefert keine Download-URL (fehlende Leseberechtigung?).");
            }
            // The cache stores the caller's expected eTag, used for the lookup test above, while
            // the `Source` keeps the server's eTag, returned in `RemoteRange`.
            known = (new DownloadSource(new Uri(url.GetString()!), etag, meta.Size), expectedETag,
                meta.QuickXorHash ?? "", DateTime.UtcNow);
            _rangeSources[key] = known;
        }
        try
        {
            long written = await _downloader.DownloadRangeAsync(known.Source, offset, length, destination, ct)
                .ConfigureAwait(false);
            // Total size is reported as 0 when the item had no numeric size. `written` is the byte
            // count the downloader wrote for this range.
            return new RemoteRange(known.Source.ETag!, known.Source.Size ?? 0, known.QuickXorHash, written);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // abgelaufene URL oder geänderte Datei: beim nächsten Zugriff neu auflösen
            _rangeSources.TryRemove(key, out _);
            if (ex is VersionChangedException)
            {
                throw new RemoteException(RemoteErrorKind.PreconditionFailed, ex.Message, 412, ex);
            }
            throw;
        }
    }

    // ------------------------------------------------------------------ Richtlinie

    /// <summary>Versionierung der Zielbibliothek: EnableVersioning und Obergrenze der Hauptversionen über die SharePoint-REST-API.</summary>
    public async Task<VersioningInfo> GetVersioningAsync(RemoteTarget target, CancellationToken ct)
    {
        // Requires a list ID from target resolution. The request goes to the SharePoint REST
        // endpoint of the target's site via `_api`, whose absolute URL bypasses the Graph base
        // address.
        if (string.IsNullOrEmpty(target.ListId))
        {
            throw new RemoteException(RemoteErrorKind.NotFound, "Listen-ID der Bibliothek unbekannt.");
        }
        string url = target.SiteUrl.TrimEnd('/') + "/_api/web/lists(guid'" + target.ListId
            + "')?$select=EnableVersioning,MajorVersionLimit";
        using HttpRequestMessage request = new(HttpMethod.Get, url);
        // The nometadata format returns the selected properties as top-level JSON fields, which is
        // the shape read below.
        request.Headers.Accept.ParseAdd("application/json;odata=nometadata");
        using HttpResponseMessage response = await _api.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await ToException(response, "Versionierung lesen", ct).ConfigureAwait(false);
        }
        using JsonDocument document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        JsonElement root = document.RootElement;
        // A missing flag counts as versioning off. A missing or non-numeric major-version limit is
        // reported as 0.
        return new VersioningInfo(
            root.TryGetProperty("EnableVersioning", out JsonElement flag) && flag.GetBoolean(),
            root.TryGetProperty("MajorVersionLimit", out JsonElement limit)
            && limit.ValueKind == JsonValueKind.Number ? limit.GetInt32() : 0);
    }

    // ------------------------------------------------------------------ Richtlinie: Berechtigung

    /// <summary>true, wenn der aktuelle Benutzer in der Bibliothek Elemente hinzufügen und bearbeiten darf (EffectiveBasePermissions Low: AddListItems und EditListItems); null, wenn unbekannt.</summary>
    public async Task<bool?> CanWriteAsync(RemoteTarget target, CancellationToken ct)
    {
        // Returns null, meaning unknown, when the list ID was never resolved or the REST call
        // fails for any status. A failed request never becomes an exception here.
        if (string.IsNullOrEmpty(target.ListId))
        {
            return null;
        }
        string url = target.SiteUrl.TrimEnd('/') + "/_api/web/lists(guid'" + target.ListId
            + "')/EffectiveBasePermissions";
        using HttpRequestMessage request = new(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("application/json;odata=nometadata");
        using HttpResponseMessage response = await _api.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        using JsonDocument document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // `Low` may arrive as a JSON string or as a number, and both are parsed. A missing value
        // counts as 0, which gives false.
        long low = document.RootElement.TryGetProperty("Low", out JsonElement value)
            ? value.ValueKind == JsonValueKind.String
                ? long.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture)
                : value.GetInt64()
            : 0;
        const long Add = 1L << 1;        // AddListItems
        const long Edit = 1L << 2;       // EditListItems
        // Both bits must be set. For example, `Low` = 6 sets bits 1 and 2 and gives true, while
        // `Low` = 2 has only AddListItems and gives false.
        return (low & (Add | Edit)) == (Add | Edit);
    }

    // ------------------------------------------------------------------ Teams und Kanäle

    /// <summary>Teams, in denen das angemeldete Konto Mitglied ist.</summary>
    public async Task<IReadOnlyList<RemoteTeam>> GetJoinedTeamsAsync(CancellationToken ct)
    {
        // Follows nextLink until the last page. A team without a string displayName is shown by
        // its ID, and `isArchived` counts as true only when it is the JSON literal true.
        List<RemoteTeam> result = [];
        string? url = "me/joinedTeams?$select=id,displayName,isArchived";
        while (url is not null)
        {
            JsonElement page = await GetJsonAsync(url, ct).ConfigureAwait(false);
            foreach (JsonElement team in page.GetProperty("value").EnumerateArray())
            {
                result.Add(new RemoteTeam(
                    team.GetProperty("id").GetString()!,
                    team.TryGetProperty("displayName", out JsonElement name) && name.ValueKind == JsonValueKind.String
                        ? name.GetString()!
                        : team.GetProperty("id").GetString()!,
                    team.TryGetProperty("isArchived", out JsonElement archived) && archived.ValueKind == JsonValueKind.True));
            }
            url = page.TryGetProperty("@odata.nextLink", out JsonElement next) ? next.GetString() : null;
        }
        return result;
    }

    // Graph-Adresse der Dokumentbibliothek einer Gruppe samt Stammordner.
    private static string GroupDriveUrl(string groupId) =>
        $"groups/{Uri.EscapeDataString(groupId)}/drive?$select=id,name,webUrl,sharePointIds&$expand=root($select=id,webUrl)";

    /// <summary>
    /// Returns null when `sharePointIds` was absent (a default `JsonElement` has kind Undefined) or
    /// when the named property is not a string.
    /// </summary>
    private static string? IdsValue(JsonElement ids, string name) =>
        ids.ValueKind == JsonValueKind.Object && ids.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Builds a target from a drive response that expanded `root`. `DriveId` and `RootItemId` come
    /// from the drive and its root item. `SiteUrl` and `ListId` come from `sharePointIds` when
    /// present. Shared by group, site, channel and library resolution.
    /// </summary>
    private static RemoteTarget ToGroupTarget(JsonElement drive)
    {
        JsonElement ids = drive.TryGetProperty("sharePointIds", out JsonElement i) ? i : default;
        string webUrl = drive.GetProperty("webUrl").GetString()!;
        // Without the expanded root object there is no root item ID, so the entry fails as
        // NotFound. In batch use, `Convert` turns that into a per-entry error.
        if (!drive.TryGetProperty("root", out JsonElement root) || root.ValueKind != JsonValueKind.Object)
        {
            throw new RemoteException(RemoteErrorKind.NotFound, "Graph liefert keinen Stammordner der Bibliothek.");
        }
        string site = webUrl.TrimEnd('/');
        return new RemoteTarget
        {
            DriveId = drive.GetProperty("id").GetString()!,
            RootItemId = root.GetProperty("id").GetString()!,
            WebUrl = root.TryGetProperty("webUrl", out JsonElement w) ? w.GetString()! : webUrl,
            SiteUrl = IdsValue(ids, "siteUrl") ?? site[..site.LastIndexOf('/')],
            ListId = IdsValue(ids, "listId"),
            DriveName = drive.TryGetProperty("name", out JsonElement n) ? n.GetString() : null,
        };
    }

    /// <summary>Dokumentbibliothek einer Gruppe als Ziel.</summary>
    public async Task<RemoteTarget> ResolveGroupDriveAsync(string groupId, CancellationToken ct) =>
        ToGroupTarget(await GetJsonAsync(GroupDriveUrl(groupId), ct).ConfigureAwait(false));

    /// <summary>
    /// Dokumentbibliotheken mehrerer Gruppen in $batch-Anfragen; Ergebnis oder Fehler je
    /// Gruppenkennung, Reihenfolge wie in der Eingabe.
    /// </summary>
    public async Task<IReadOnlyList<RemoteResult<RemoteTarget>>> ResolveGroupDrivesAsync(
        IReadOnlyList<string> groupIds, CancellationToken ct)
    {
        // `BatchGetAsync` returns one slot per input in input order, so index `i` pairs each group
        // ID with its response. `Convert` turns mapping failures into per-group errors instead of
        // failing the whole call.
        var responses = await BatchGetAsync(groupIds.Select(GroupDriveUrl).ToList(), ct).ConfigureAwait(false);
        return groupIds.Select((id, i) => Convert(id, responses[i], ToGroupTarget)).ToList();
    }

    /// <summary>
    /// Kanäle mehrerer Teams (Standard, privat, freigegeben); bei freigegebenen Kanälen wird
    /// markiert, welche aus einem anderen Team hereingeteilt sind. Ergebnis je Gruppenkennung,
    /// Reihenfolge wie in der Eingabe.
    /// </summary>
    public async Task<IReadOnlyList<RemoteResult<IReadOnlyList<RemoteChannel>>>> GetTeamChannelsAsync(
        IReadOnlyList<string> groupIds, CancellationToken ct)
    {
        // First batch: all channels of every team. Each successful response may be only the first
        // page, and the remaining pages are fetched one by one through `FollowPagesAsync`.
        var all = await BatchGetAsync(groupIds
            .Select(id => "teams/" + Uri.EscapeDataString(id) + "/allChannels?$select=id,displayName,membershipType")
            .ToList(), ct).ConfigureAwait(false);
        // Stays null for teams whose first request failed. Those teams are skipped when looking
        // for shared channels and are reported with their error at the end.
        List<RemoteChannel>?[] channels = new List<RemoteChannel>?[groupIds.Count];
        for (int i = 0; i < groupIds.Count; i++)
        {
            if (all[i].Error is not null)
            {
                continue;
            }
            List<RemoteChannel> list = [];
            foreach (JsonElement page in await FollowPagesAsync(all[i].Body!.Value, ct).ConfigureAwait(false))
            {
                foreach (JsonElement channel in page.GetProperty("value").EnumerateArray())
                {
                    // A membershipType of "private" or "shared" maps to its kind. A missing or
                    // other value counts as Standard.
                    ChannelKind kind = (channel.TryGetProperty("membershipType", out JsonElement type) ? type.GetString() : null) switch
                    {
                        "private" => ChannelKind.Private,
                        "shared" => ChannelKind.Shared,
                        _ => ChannelKind.Standard,
                    };
                    string id = channel.GetProperty("id").GetString()!;
                    // Every channel starts as not incoming. The flag is set below only for shared
                    // channels listed in the team's incomingChannels.
                    list.Add(new RemoteChannel(id,
                        channel.TryGetProperty("displayName", out JsonElement name) && name.ValueKind == JsonValueKind.String
                            ? name.GetString()!
                            : id,
                        kind, false));
                }
            }
            channels[i] = list;
        }

        // freigegebene Kanäle: hereingeteilte über incomingChannels kennzeichnen
        List<int> withShared = Enumerable.Range(0, groupIds.Count)
            .Where(i => channels[i] is { } list && list.Any(c => c.Kind == ChannelKind.Shared))
            .ToList();
        // Second batch only for teams that have at least one shared channel. `withShared[k]` maps
        // the k-th response back to its team index.
        if (withShared.Count > 0)
        {
            var incoming = await BatchGetAsync(withShared
                .Select(i => "teams/" + Uri.EscapeDataString(groupIds[i]) + "/incomingChannels?$select=id")
                .ToList(), ct).ConfigureAwait(false);
            for (int k = 0; k < withShared.Count; k++)
            {
                // If reading incoming channels fails, that team's channels stay unmarked, and the
                // team still counts as successful in the result.
                if (incoming[k].Error is not null)
                {
                    continue;
                }
                HashSet<string> ids = new(StringComparer.Ordinal);
                foreach (JsonElement page in await FollowPagesAsync(incoming[k].Body!.Value, ct).ConfigureAwait(false))
                {
                    foreach (JsonElement e in page.GetProperty("value").EnumerateArray())
                    {
                        ids.Add(e.GetProperty("id").GetString()!);
                    }
                }
                int index = withShared[k];
                // Records are copied with `with`, so only channels whose ID appears in the
                // incoming set change. Matching is ordinal.
                channels[index] = channels[index]!
                    .Select(c => ids.Contains(c.Id) ? c with { Incoming = true } : c)
                    .ToList();
            }
        }

        // Only an error from the first batch marks a team as failed. Second-batch errors never
        // reach the result.
        return groupIds.Select((id, i) => all[i].Error is { } error
            ? new RemoteResult<IReadOnlyList<RemoteChannel>>(id, null, error)
            : new RemoteResult<IReadOnlyList<RemoteChannel>>(id, channels[i], null)).ToList();
    }

    /// <summary>
    /// Dateiordner mehrerer Kanäle (Team-Kennung, Kanal-Kennung) als Ziele; ist der Ordner der
    /// Stamm seiner Bibliothek, bleibt deren Stammordner das Ziel. Schlüssel „Team/Kanal“,
    /// Reihenfolge wie in der Eingabe.
    /// </summary>
    public async Task<IReadOnlyList<RemoteResult<RemoteTarget>>> ResolveChannelFoldersAsync(
        IReadOnlyList<(string GroupId, string ChannelId)> channels, CancellationToken ct)
    {
        // First batch: the files folder of each channel. Its `parentReference.driveId` names the
        // library that the folder lives in.
        var folders = await BatchGetAsync(channels
            .Select(c => $"teams/{Uri.EscapeDataString(c.GroupId)}/channels/{Uri.EscapeDataString(c.ChannelId)}/filesFolder")
            .ToList(), ct).ConfigureAwait(false);
        // Indices of channels whose folder request succeeded and carried a string `driveId`. Only
        // these take part in the second batch.
        List<int> resolved = Enumerable.Range(0, channels.Count)
            .Where(i => folders[i].Error is null
                && folders[i].Body is { } folder
                && folder.TryGetProperty("parentReference", out JsonElement parent)
                && parent.TryGetProperty("driveId", out JsonElement driveId)
                && driveId.ValueKind == JsonValueKind.String)
            .ToList();
        // Second batch: one drive per resolved channel, with `root` and `sharePointIds` expanded
        // for `ToGroupTarget`. Two channels in the same library still cause two requests.
        var drives = await BatchGetAsync(resolved
            .Select(i => "drives/"
                + Uri.EscapeDataString(folders[i].Body!.Value.GetProperty("parentReference").GetProperty("driveId").GetString()!)
                + "?$select=id,name,webUrl,sharePointIds&$expand=root($select=id,webUrl)")
            .ToList(), ct).ConfigureAwait(false);
        // Maps a channel index to its drive response. For example, if channels 0, 1 and 2 are
        // given and channel 1's folder failed, `resolved` is [0, 2], so `drives[0]` belongs to
        // channel 0 and `drives[1]` to channel 2.
        Dictionary<int, (JsonElement? Body, RemoteException? Error)> driveFor = resolved
            .Select((i, k) => (Index: i, Position: k))
            .ToDictionary(x => x.Index, x => drives[x.Position]);
        return channels.Select((c, i) =>
        {
            string key = c.GroupId + "/" + c.ChannelId;
            if (folders[i].Error is { } folderError)
            {
                return new RemoteResult<RemoteTarget>(key, null, folderError);
            }
            // The folder request succeeded but had no `driveId`, so there is no library to build a
            // target from. This is reported as Unknown.
            if (!driveFor.TryGetValue(i, out var drive))
            {
                return new RemoteResult<RemoteTarget>(key, null, new RemoteException(RemoteErrorKind.Unknown,
                    "Graph liefert zum Dateiordner des Kanals keine Bibliothek."));
            }
            if (drive.Error is { } driveError)
            {
                return new RemoteResult<RemoteTarget>(key, null, driveError);
            }
            // The folder body is mapped together with its drive. Parsing exceptions become
            // per-channel errors inside `Convert`.
            return Convert(key, (folders[i].Body, (RemoteException?)null),
                folder => ToChannelTarget(folder, drive.Body!.Value));
        }).ToList();
    }

    /// <summary>
    /// Starts from the drive's target and then swaps in the channel folder. If the unescaped folder
    /// address equals the drive address (case-insensitively, without trailing slashes), the folder
    /// is the library root and the drive's root item ID is kept. Otherwise the folder's own ID
    /// becomes `RootItemId`. `WebUrl` is always the folder's address.
    /// </summary>
    private static RemoteTarget ToChannelTarget(JsonElement folder, JsonElement drive)
    {
        RemoteTarget target = ToGroupTarget(drive);
        string webUrl = folder.GetProperty("webUrl").GetString()!;
        bool isLibraryRoot = Uri.UnescapeDataString(webUrl).TrimEnd('/').Equals(
            Uri.UnescapeDataString(drive.GetProperty("webUrl").GetString()!).TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase);
        return target with
        {
            RootItemId = isLibraryRoot ? target.RootItemId : folder.GetProperty("id").GetString()!,
            WebUrl = webUrl,
        };
    }

    /// <summary>
    /// Wraps one batch slot into a `RemoteResult`. Only `KeyNotFoundException` (missing property),
    /// `InvalidOperationException` (wrong JSON kind, or a null `Body`) and `RemoteException` are
    /// converted into per-key errors, and any other exception propagates.
    /// </summary>
    private static RemoteResult<T> Convert<T>(string key, (JsonElement? Body, RemoteException? Error) r,
        Func<JsonElement, T> map) where T : class
    {
        if (r.Error is not null)
        {
            return new RemoteResult<T>(key, null, r.Error);
        }
        try
        {
            return new RemoteResult<T>(key, map(r.Body!.Value), null);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or RemoteException)
        {
            return new RemoteResult<T>(key, null, ex as RemoteException
                ?? new RemoteException(RemoteErrorKind.Unknown, "Unerwartete Antwort von Graph: " + ex.Message, null, ex));
        }
    }

    /// <summary>
    /// Returns the given first page plus every page reached through nextLink, fetched one after
    /// another. Nothing is batched.
    /// </summary>
    private async Task<List<JsonElement>> FollowPagesAsync(JsonElement first, CancellationToken ct)
    {
        List<JsonElement> pages = [first];
        JsonElement page = first;
        while (page.TryGetProperty("@odata.nextLink", out JsonElement next) && next.GetString() is { } url)
        {
            page = await GetJsonAsync(url, ct).ConfigureAwait(false);
            pages.Add(page);
        }
        return pages;
    }

    /// <summary>Höchstzahl der Teilanfragen je $batch-Stapel.</summary>
    internal const int BatchSize = 20;

    // Sammelabfrage: GET-Anfragen stapelweise als JSON an POST /$batch; gedrosselte
    // Teilanfragen (429/503) werden bis zu dreimal mit Wartezeit wiederholt.
    // Ergebnis je Eingabeadresse, Reihenfolge wie die Eingabe.
    private async Task<(JsonElement? Body, RemoteException? Error)[]> BatchGetAsync(
        IReadOnlyList<string> urls, CancellationToken ct)
    {
        (JsonElement? Body, RemoteException? Error)[] results = new (JsonElement?, RemoteException?)[urls.Count];
        // Input indices still to be sent. They begin as every index and afterwards hold only
        // throttled entries.
        List<int> pending = Enumerable.Range(0, urls.Count).ToList();
        // Attempt 0 sends everything, and throttled entries are queued again only while `attempt`
        // < 3. So an entry is sent at most four times, and its last throttling error remains in
        // `results`.
        for (int attempt = 0; pending.Count > 0; attempt++)
        {
            List<int> retry = [];
            TimeSpan wait = TimeSpan.Zero;
            // Splits pending indices into requests of at most `BatchSize` entries. The chunks are
            // sent one after another.
            foreach (int[] chunk in pending.Chunk(BatchSize))
            {
                // Each sub-request's ID is its input index as invariant text, so responses can be
                // matched back even when they come in a different order. URLs get a leading '/' as
                // paths under the Graph base.
                string payload = JsonSerializer.Serialize(new
                {
                    requests = chunk.Select(i => new
                    {
                        id = i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        method = "GET",
                        url = "/" + urls[i],
                    }),
                });
                using HttpRequestMessage request = new(HttpMethod.Post, "$batch")
                {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json"),
                };
                // A failed batch request as a whole (not a failing sub-request) throws here and
                // aborts the entire method, discarding any results collected so far.
                JsonElement body = await SendJsonAsync(request, "Sammelabfrage ($batch)", ct).ConfigureAwait(false);
                foreach (JsonElement response in body.GetProperty("responses").EnumerateArray())
                {
                    int i = int.Parse(response.GetProperty("id").GetString()!, System.Globalization.CultureInfo.InvariantCulture);
                    int status = response.GetProperty("status").GetInt32();
                    // A sub-response without a body yields a default element. `ToException` then
                    // builds a message without error details.
                    JsonElement payload2 = response.TryGetProperty("body", out JsonElement r) ? r : default;
                    if (status is >= 200 and < 300)
                    {
                        results[i] = (payload2, null);
                        continue;
                    }
                    // The error is stored even for entries that will be retried. A later
                    // successful attempt overwrites it.
                    results[i] = (null, ToException((HttpStatusCode)status, null, payload2));
                    // Durchsatzgrenze der Teilanfrage (429/503) mit Wartezeit erneut verschicken;
                    // andere Fehler bleiben im Ergebnis.
                    if (status is 429 or 503 && attempt < 3)
                    {
                        retry.Add(i);
                        TimeSpan hinted = response.TryGetProperty("headers", out JsonElement headers)
                            && headers.TryGetProperty("Retry-After", out JsonElement after)
                            && int.TryParse(after.ToString(), System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out int seconds)
                            ? TimeSpan.FromSeconds(seconds)
                            : TimeSpan.FromSeconds(2 << attempt);
                        // The longest wait among all throttled entries of this round applies to
                        // the whole next round.
                        if (hinted > wait)
                        {
                            wait = hinted;
                        }
                    }
                }
            }
            if (retry.Count > 0)
            {
                // The wait is capped at `BatchRetryDelayCap`. For example, a hint of 120 seconds
                // with the default cap waits 30 seconds. Cancellation during the wait throws.
                await Task.Delay(wait < BatchRetryDelayCap ? wait : BatchRetryDelayCap, ct).ConfigureAwait(false);
            }
            pending = retry;
        }
        return results;
    }

    /// <summary>Adresse der Stammwebsite des Mandanten.</summary>
    public async Task<string> GetRootSiteUrlAsync(CancellationToken ct)
    {
        // The `webUrl` of the tenant's root site as Graph returns it. `RootSiteUrlAsync` caches it
        // without the trailing slash.
        JsonElement site = await GetJsonAsync("sites/root?$select=webUrl", ct).ConfigureAwait(false);
        return site.GetProperty("webUrl").GetString()!;
    }

    /// <summary>Eigene OneDrive-Bibliothek des angemeldeten Kontos mit Anzeige- und Kontoname.</summary>
    public async Task<MyDrive> ResolveMyDriveAsync(CancellationToken ct)
    {
        // The account's display name and UPN are read first. Failure of this call propagates
        // unchanged, before the drive is looked up.
        JsonElement me = await GetJsonAsync("me?$select=displayName,userPrincipalName", ct).ConfigureAwait(false);
        JsonElement drive;
        try
        {
            // NotFound, or an error message containing "mysite", is reported as NotProvisioned.
            // The original message, status and exception are kept.
            drive = await GetJsonAsync("me/drive?$select=id,name,webUrl,driveType", ct).ConfigureAwait(false);
        }
        catch (RemoteException ex) when (ex.Kind == RemoteErrorKind.NotFound
            || ex.Message.Contains("mysite", StringComparison.OrdinalIgnoreCase))
        {
            // OneDrive des Kontos nicht eingerichtet
            throw new RemoteException(RemoteErrorKind.NotProvisioned,
                ex.Message, ex.StatusCode, ex);
        }
        string driveId = drive.GetProperty("id").GetString()!;
        // The root item is fetched with `ItemSelect` plus `webUrl`, and is returned both as
        // `RootItemId` and as a full `RemoteItem`.
        JsonElement root = await GetJsonAsync(
            $"drives/{driveId}/root?$select={ItemSelect},webUrl", ct).ConfigureAwait(false);
        string webUrl = drive.GetProperty("webUrl").GetString()!;
        string? listId = null;
        try
        {
            listId = (await GetJsonAsync($"drives/{driveId}/list?$select=id", ct).ConfigureAwait(false))
                .GetProperty("id").GetString();
        }
        catch (RemoteException)
        {
            // ohne Listenzugriff bleibt die Listen-ID leer
        }
        // The site address is the drive address minus its last segment, the same derivation as the
        // fallback in `ToGroupTarget`.
        string site = webUrl.TrimEnd('/');
        return new MyDrive(new RemoteTarget
        {
            DriveId = driveId,
            RootItemId = root.GetProperty("id").GetString()!,
            WebUrl = webUrl,
            SiteUrl = site[..site.LastIndexOf('/')],
            ListId = listId,
            DriveName = drive.TryGetProperty("name", out JsonElement driveName) ? driveName.GetString() : null,
        }, ToItem(root), DisplayName: me.TryGetProperty("displayName", out JsonElement d)
            && d.ValueKind == JsonValueKind.String ? d.GetString() : null,
           Upn: me.TryGetProperty("userPrincipalName", out JsonElement u)
            && u.ValueKind == JsonValueKind.String ? u.GetString() : null);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RemoteItem>> ListChildrenAsync(string driveId, string folderId,
        Action<IReadOnlyList<RemoteItem>>? onPage, CancellationToken ct)
    {
        List<RemoteItem> result = new();
        // Up to 1000 children per page. Further pages come from nextLink until none is left.
        string? url = $"drives/{driveId}/items/{folderId}/children?$select={ListSelect}&$top=1000";
        while (url != null)
        {
            JsonElement page = await GetJsonAsync(url, ct).ConfigureAwait(false);
            List<RemoteItem> items = page.GetProperty("value").EnumerateArray()
                .Select(e => ToItem(e) with { ParentId = folderId }).ToList();
            result.AddRange(items);
            // The callback runs for each page before the next one is requested. An exception
            // thrown by it ends the listing.
            onPage?.Invoke(items);          // Seite sobald da für den Fortschritt
            url = page.TryGetProperty("@odata.nextLink", out JsonElement n) ? n.GetString() : null;
        }
        return result;
    }

    /// <inheritdoc />
    public async Task<RemoteItem> CreateFolderAsync(string driveId, string parentId, string name, CancellationToken ct)
    {
        // With conflictBehavior "fail", an existing name yields HTTP 409, which `ToException` maps
        // to Conflict, instead of creating a renamed folder.
        string body = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["name"] = name,
            ["folder"] = new { },
            ["@microsoft.graph.conflictBehavior"] = "fail",
        });
        using HttpRequestMessage request = new(HttpMethod.Post,
            $"drives/{driveId}/items/{parentId}/children?$select={ItemSelect}")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        return ToItem(await SendJsonAsync(request, "Ordner anlegen", ct).ConfigureAwait(false));
    }

    /// <inheritdoc />
    public async Task<RemoteItem> UploadAsync(UploadRequest r, Stream content, IUploadSessionStore session,
        IProgress<long>? progress, CancellationToken ct)
    {
        // The transfer target carries both `ParentId`/`Name` and `ItemId`/`IfMatch`. Choosing
        // between creating and replacing is left to the uploader.
        UploadTarget target = new(r.DriveId, r.ParentId, r.Name, r.ItemId, r.IfMatch);
        try
        {
            // `ResumeStore` exposes the session store to the uploader, so a saved session URL and
            // confirmed offsets persist across attempts.
            JsonElement item = await _uploader.UploadAsync(target, content, r.Length,
                new ResumeStore(session), progress, ct).ConfigureAwait(false);
            return ToItem(item);
        }
        catch (ELNERIA.Transfer.UploadAbortedException)
        {
            throw new LorvaLin.Drive.Core.Remote.UploadAbortedException();
        }
        catch (ELNERIA.Transfer.UploadSessionExpiredException)
        {
            throw new LorvaLin.Drive.Core.Remote.UploadSessionExpiredException();
        }
    }

    /// <summary>
    /// Returns whatever the uploader's cancel call yields for the session URL.
    /// </summary>
    public async Task<string?> CancelUploadSessionAsync(string uploadUrl) =>
        await _uploader.CancelAsync(uploadUrl).ConfigureAwait(false);

    /// <summary>
    /// Forwards every member one-to-one to the core session store. It only adapts the interface.
    /// </summary>
    private sealed class ResumeStore(IUploadSessionStore inner) : IResumeStore
    {
        public string? SessionUrl => inner.SessionUrl;

        public bool AbortRequested => inner.AbortRequested;

        public void Save(string sessionUrl) => inner.Save(sessionUrl);

        public void Confirmed(long offset) => inner.Confirmed(offset);
    }

    /// <inheritdoc />
    public async Task<RemoteItem> MoveAsync(string driveId, string itemId,
        string? newParentId, string? newName, CancellationToken ct)
    {
        // Only the supplied changes are sent. Passing neither a name nor a parent sends an empty
        // JSON object.
        Dictionary<string, object?> changes = new();
        if (newName is not null) changes["name"] = newName;
        if (newParentId is not null) changes["parentReference"] = new { id = newParentId };
        using HttpRequestMessage request = new(HttpMethod.Patch,
            $"drives/{driveId}/items/{itemId}?$select={ItemSelect}")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(changes), Encoding.UTF8, "application/json"),
        };
        // Asks the service to answer synchronously, so the response body is the updated item that
        // `ToItem` reads.
        request.Headers.TryAddWithoutValidation("Prefer", "respond-async=false");
        return ToItem(await SendJsonAsync(request, "Umbenennen/Verschieben", ct).ConfigureAwait(false));
    }

    /// <inheritdoc />
    public async Task DeleteAsync(string driveId, string itemId, string? ifMatch, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Delete, $"drives/{driveId}/items/{itemId}");
        // With an eTag, the delete fails with 412 (PreconditionFailed) if the item changed in the
        // meantime.
        if (ifMatch is not null)
        {
            // optimistische Sperre
            request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        }
        using HttpResponseMessage response = await _api.SendAsync(request, ct).ConfigureAwait(false);
        // 404 counts as success, so deleting an item that is already gone does not throw.
        if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.NoContent or HttpStatusCode.NotFound)
        {
            return;
        }
        throw await ToException(response, "Löschen", ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<RemoteItem?> GetChildAsync(string driveId, string parentId, string name, CancellationToken ct)
    {
        try
        {
            // Path addressing below the parent. `Uri.EscapeDataString` also escapes '/', so the
            // name is treated as a single segment.
            JsonElement item = await GetJsonAsync(
                $"drives/{driveId}/items/{parentId}:/{Uri.EscapeDataString(name)}?$select={ItemSelect}", ct)
                .ConfigureAwait(false);
            return ToItem(item);
        }
        catch (RemoteException ex) when (ex.Kind == RemoteErrorKind.NotFound)
        {
            // Only NotFound means "no such child". Every other error kind propagates.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<bool> HasChildrenAsync(string driveId, string itemId, CancellationToken ct)
    {
        // Only one child ID is requested. An empty `value` array means no children.
        JsonElement page = await GetJsonAsync(
            $"drives/{driveId}/items/{itemId}/children?$select=id&$top=1", ct).ConfigureAwait(false);
        return page.GetProperty("value").GetArrayLength() > 0;
    }

    /// <inheritdoc />
    public async Task<string?> GetVersionLabelAsync(string driveId, string itemId, CancellationToken ct)
    {
        try
        {
            // The version label comes from the list item's `_UIVersionString` field. It is null
            // when any level of the expansion is missing or when the request fails with any
            // `RemoteException`.
            JsonElement item = await GetJsonAsync(
                $"drives/{driveId}/items/{itemId}?$select=id&$expand=listItem($select=id;$expand=fields($select=_UIVersionString))", ct)
                .ConfigureAwait(false);
            return item.TryGetProperty("listItem", out JsonElement listItem)
                && listItem.TryGetProperty("fields", out JsonElement fields)
                && fields.TryGetProperty("_UIVersionString", out JsonElement version)
                ? version.GetString()
                : null;
        }
        catch (RemoteException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends any Graph request through `_api`. A non-success status is converted with `what` as
    /// context, and a success body is parsed.
    /// </summary>
    private async Task<JsonElement> SendJsonAsync(HttpRequestMessage request, string what,
        CancellationToken ct)
    {
        using HttpResponseMessage response = await _api.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await ToException(response, what, ct).ConfigureAwait(false);
        }
        await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: ct)
            .ConfigureAwait(false);
        // The root is cloned because the document and its pooled buffers are disposed when the
        // method returns.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Disposes both clients. Handlers passed to the internal constructor stay alive, because those
    /// clients were built with `disposeHandler: false`.
    /// </summary>
    public void Dispose()
    {
        _api.Dispose();
        _download.Dispose();
    }

    // ------------------------------------------------------------------ Vermittlung

    private async Task<JsonElement> GetJsonAsync(string relativeOrAbsolute, CancellationToken ct)
    {
        using HttpResponseMessage response = await _api.GetAsync(relativeOrAbsolute, ct).ConfigureAwait(false);
        // Shared GET helper. On failure, the requested path or address itself becomes the context
        // passed to `ToException`.
        if (!response.IsSuccessStatusCode)
        {
            throw await ToException(response, relativeOrAbsolute, ct).ConfigureAwait(false);
        }
        await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        // Cloned so the element outlives the disposed document.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Reads the error body as JSON when possible. A body that is empty or not JSON leaves `body`
    /// undefined.
    /// </summary>
    private static async Task<RemoteException> ToException(HttpResponseMessage response, string what,
        CancellationToken ct)
    {
        JsonElement body = default;
        try
        {
            using JsonDocument document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            body = document.RootElement.Clone();
        }
        catch (Exception)
        {
            // kein JSON: ausschließlich die Statusangabe
        }
        // With a JSON body, the fallback text is null, so the message comes from the body. Without
        // one, the reason phrase, or an empty string, is the message.
        return ToException(response.StatusCode,
            body.ValueKind != JsonValueKind.Undefined ? null : response.ReasonPhrase ?? "", body,
            response.ReasonPhrase);
    }

    /// <summary>
    /// Shared status-to-kind mapping for single requests and `$batch` sub-responses. `error.code`
    /// becomes the exception's code.
    /// </summary>
    private static RemoteException ToException(HttpStatusCode status, string? fallback,
        JsonElement body, string? reason = null)
    {
        string? code = null;
        string message = fallback ?? "";
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out JsonElement error))
        {
            if (error.TryGetProperty("code", out JsonElement c) && c.ValueKind == JsonValueKind.String)
            {
                code = c.GetString();
            }
            // The message is `error.message` as text, or the whole `error` object when it has no
            // message.
            message = error.TryGetProperty("message", out JsonElement m) ? m.ToString() : error.ToString();
        }
        else if (fallback is null && body.ValueKind != JsonValueKind.Undefined)
        {
            message = body.ToString();
        }
        int statusCode = (int)status;
        // 429 and 503 count as Throttled. 413 and 507 count as InsufficientStorage. 500, 502 and
        // 504 count as ServerError. Any other status is Unknown.
        RemoteErrorKind kind = status switch
        {
            HttpStatusCode.Unauthorized => RemoteErrorKind.Unauthorized,
            HttpStatusCode.Forbidden => RemoteErrorKind.AccessDenied,
            HttpStatusCode.NotFound => RemoteErrorKind.NotFound,
            HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable => RemoteErrorKind.Throttled,
            HttpStatusCode.Conflict => RemoteErrorKind.Conflict,
            HttpStatusCode.PreconditionFailed => RemoteErrorKind.PreconditionFailed,
            HttpStatusCode.Locked => RemoteErrorKind.Locked,
            HttpStatusCode.RequestEntityTooLarge or HttpStatusCode.InsufficientStorage => RemoteErrorKind.InsufficientStorage,
            HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout
                => RemoteErrorKind.ServerError,
            _ => RemoteErrorKind.Unknown,
        };
        // Message format is "status reason: message". For example, 409 with reason "Conflict" and
        // error message M gives "409 Conflict: M". A missing reason uses the enum name.
        return new RemoteException(kind, $"{statusCode} {reason ?? status.ToString()}: {message}", statusCode, null, code);
    }

    /// <summary>
    /// Maps a Graph driveItem into a `RemoteItem`. Only `id` is required, and every other field
    /// falls back to null, empty or zero.
    /// </summary>
    private static RemoteItem ToItem(JsonElement e)
    {
        // Missing or non-string dates become `UnixEpoch`. Parsed values are adjusted to UTC.
        DateTime Date(JsonElement j, string n)
        {
            return j.TryGetProperty(n, out var s) && s.ValueKind == JsonValueKind.String
                ? DateTime.Parse(s.GetString()!, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal)
                : DateTime.UnixEpoch;
        }
        // The drive root counts as a folder even without a folder facet. `Deleted` reflects only
        // whether the facet is present, not its content.
        return new RemoteItem
        {
            ItemId = e.GetProperty("id").GetString()!,
            ParentId = e.TryGetProperty("parentReference", out var p) && p.TryGetProperty("id", out var pid)
                ? pid.GetString()
                : null,
            Name = e.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
            IsFolder = e.TryGetProperty("folder", out _) || e.TryGetProperty("root", out _),
            IsRoot = e.TryGetProperty("root", out _),
            Size = e.TryGetProperty("size", out var sz) && sz.ValueKind == JsonValueKind.Number ? sz.GetInt64() : 0,
            ETag = e.TryGetProperty("eTag", out var et) ? et.GetString() : null,
            CTag = e.TryGetProperty("cTag", out var ct) ? ct.GetString() : null,
            CreatedUtc = Date(e, "createdDateTime"),
            ModifiedUtc = Date(e, "lastModifiedDateTime"),
            Deleted = e.TryGetProperty("deleted", out _),
            LastModifiedById = e.TryGetProperty("lastModifiedBy", out var lm) && lm.TryGetProperty("user", out var lu)
                && lu.TryGetProperty("id", out var lid) ? lid.GetString() : null,
            QuickXorHash = e.TryGetProperty("file", out var f) && f.TryGetProperty("hashes", out var h)
                && h.TryGetProperty("quickXorHash", out var q) ? q.GetString() : null,
        };
    }

    /// <summary>
    /// Escapes each segment and keeps the slashes between them. For example, `/sites/a b` becomes
    /// `/sites/a%20b`.
    /// </summary>
    private static string EscapePath(string path) =>
        string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    // ------------------------------------------------------------------ Suche

    /// <summary>Einordnung eines Suchtreffers nach Websitevorlage; persönliche und Systemwebsites werden mit Begründung ausgeschlossen.</summary>
    public static (SiteTypes? Type, string? ExcludedReason) Classify(string webTemplate, string url)
    {
        // Personal-site hosts are excluded before the template is looked at, whatever template the
        // row reports.
        if (url.Contains("-my.sharepoint.com", StringComparison.OrdinalIgnoreCase))
        {
            return (null, "persönliche Website (OneDrive)");
        }
        // Only the part before '#' counts. For example, `GROUP#0` becomes `GROUP`.
        string template = webTemplate.Split('#')[0];
        // Excluded templates return their reason and no type, so callers can show why a site is
        // not offered.
        if (ExcludedTemplates.TryGetValue(template, out string? reason))
        {
            return (null, reason);
        }
        // Any template that is neither excluded nor GROUP or SITEPAGEPUBLISHING is classified as
        // Classic.
        return template.ToUpperInvariant() switch
        {
            "GROUP" => (SiteTypes.Team, null),
            "SITEPAGEPUBLISHING" => (SiteTypes.Communication, null),
            _ => (SiteTypes.Classic, null),
        };
    }

    /// <summary>Suchabfrage (KQL) für Websitesammlungen der gewählten Arten.</summary>
    public static string SiteQuery(SiteTypes types)
    {
        // When Classic is among the requested types, no template filter is added, so all site
        // collections match apart from the exclusions at the end.
        string value = "contentclass:STS_Site";
        if (!types.HasFlag(SiteTypes.Classic))
        {
            List<string> templates = [];
            if (types.HasFlag(SiteTypes.Team))
            {
                templates.Add("WebTemplate:GROUP");
            }
            if (types.HasFlag(SiteTypes.Communication))
            {
                templates.Add("WebTemplate:SITEPAGEPUBLISHING");
            }
            if (templates.Count > 0)
            {
                // One template is appended bare, and two are joined with OR in parentheses. For
                // example, Team|Communication gives `contentclass:STS_Site (WebTemplate:GROUP OR
                // WebTemplate:SITEPAGEPUBLISHING)` followed by the exclusions.
                value += " " + (templates.Count == 1 ? templates[0] : "(" + string.Join(" OR ", templates) + ")");
            }
        }
        // These exclusions are always appended, so the search service already filters out most
        // sites that `Classify` would drop.
        return value + " -WebTemplate:SPSPERS -WebTemplate:TEAMCHANNEL -WebTemplate:APPCATALOG "
                     + "-WebTemplate:SRCHCEN -WebTemplate:REDIRECTSITE";
    }

    private async Task<string> RootSiteUrlAsync(CancellationToken ct)
    {
        if (_rootSiteUrl is null)
        {
            string url = await GetRootSiteUrlAsync(ct).ConfigureAwait(false);
            _rootSiteUrl = url.TrimEnd('/');
        }
        return _rootSiteUrl;
    }

    /// <summary>Websitesammlungen der gewählten Arten über die SharePoint-Suche; höchstens SearchRowLimit Treffer.</summary>
    public async Task<SiteSearchResult> SearchSitesAsync(SiteTypes types, CancellationToken ct)
    {
        // The search runs against the root site's REST endpoint. Its host is the fallback host for
        // rows whose path is not an absolute URL.
        string root = await RootSiteUrlAsync(ct).ConfigureAwait(false);
        string host = new Uri(root).Host;
        string query = SiteQuery(types);
        Dictionary<string, RemoteSite> sites = new(StringComparer.OrdinalIgnoreCase);
        int start = 0;
        bool truncated = false;
        while (true)
        {
            // `truncated` becomes true once ten full pages have been read. It is set even if no
            // further rows existed.
            if (start >= SearchRowLimit)
            {
                truncated = true;
                break;
            }
            // Single quotes in the query are doubled before escaping, because the query text sits
            // inside single quotes. Duplicate trimming and query rules are switched off.
            string url = $"{root}/_api/search/query?querytext='{Uri.EscapeDataString(query.Replace("'", "''", StringComparison.Ordinal))}'"
                       + $"&selectproperties='Title,Path,WebTemplate,SiteId,WebId,GroupId'&rowlimit={SearchPageSize}&startrow={start}"
                       + "&trimduplicates=false&enablequeryrules=false";
            List<Dictionary<string, string?>> rows = SearchRows(
                await SpGetAsync(url, "Website-Suche", ct).ConfigureAwait(false)).ToList();
            foreach (Dictionary<string, string?> row in rows)
            {
                string? path = row.GetValueOrDefault("Path")?.TrimEnd('/');
                string? siteId = Guidish(row.GetValueOrDefault("SiteId"));
                string? webId = Guidish(row.GetValueOrDefault("WebId"));
                // Rows are skipped unless they have a path and both site and web IDs parse as
                // non-empty GUIDs.
                if (string.IsNullOrEmpty(path) || siteId is null || webId is null)
                {
                    continue;
                }
                string template = row.GetValueOrDefault("WebTemplate") ?? "";
                (SiteTypes? type, string? excludedReason) = Classify(template, path);
                string host2 = Uri.TryCreate(path, UriKind.Absolute, out Uri? pathUri) ? pathUri.Host : host;
                string? title = row.GetValueOrDefault("Title");
                // The ID has the form "host,siteId,webId". The title falls back to the last path
                // segment. `TryAdd` keeps the first row for each path, compared
                // case-insensitively.
                sites.TryAdd(path, new RemoteSite($"{host2},{siteId},{webId}",
                    !string.IsNullOrWhiteSpace(title) ? title : path[(path.LastIndexOf('/') + 1)..],
                    path, template, Guidish(row.GetValueOrDefault("GroupId")), type, excludedReason));
            }
            // A page shorter than the page size is the last page.
            if (rows.Count < SearchPageSize)
            {
                break;
            }
            start += SearchPageSize;
        }
        return new SiteSearchResult(sites.Values.ToList(), Truncated: truncated, query);
    }

    /// <summary>
    /// Braces are trimmed. Unparsable text and the empty GUID give null, and other values are
    /// normalized to the lowercase "D" format.
    /// </summary>
    private static string? Guidish(string? value) =>
        Guid.TryParse(value?.Trim('{', '}'), out Guid g) && g != Guid.Empty ? g.ToString("D") : null;

    /// <summary>
    /// Zeilen der SharePoint-Suchantwort (/_api/search/query) als Spalte → Wert;
    /// verträgt die verbose- und die nometadata-Form.
    /// </summary>
    private static IEnumerable<Dictionary<string, string?>> SearchRows(JsonElement body)
    {
        // The verbose format wraps the payload in `d.query`, while nometadata returns it directly.
        // A missing `PrimaryQueryResult`, or one that is not an object, yields no rows.
        JsonElement inner = body.TryGetProperty("d", out JsonElement d) && d.TryGetProperty("query", out JsonElement q)
            ? q
            : body;
        if (!inner.TryGetProperty("PrimaryQueryResult", out JsonElement primary))
        {
            yield break;
        }
        if (primary.ValueKind != JsonValueKind.Object)
        {
            yield break;
        }
        // Rows and cells may be wrapped in `results` (verbose form). A missing `RelevantResults`,
        // `Table` or `Rows` property throws `KeyNotFoundException`.
        JsonElement rows = UnwrapResults(primary.GetProperty("RelevantResults").GetProperty("Table").GetProperty("Rows"));
        foreach (JsonElement row in rows.EnumerateArray())
        {
            Dictionary<string, string?> cells = new(StringComparer.OrdinalIgnoreCase);
            foreach (JsonElement cell in UnwrapResults(row.GetProperty("Cells")).EnumerateArray())
            {
                // Non-string cell values become null. A repeated key overwrites the earlier value.
                cells[cell.GetProperty("Key").GetString()!] = cell.TryGetProperty("Value", out JsonElement v)
                    && v.ValueKind == JsonValueKind.String
                    ? v.GetString()
                    : null;
            }
            yield return cells;
        }
    }

    // ------------------------------------------------------------------ Mitgliedschaft (Graph)

    /// <summary>
    /// Kennungen der Gruppen, in denen das angemeldete Konto Mitglied oder Besitzer ist, samt beigetretener Teams.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetMyGroupIdsAsync(CancellationToken ct)
    {
        // Collected in a case-insensitive set, so group IDs appearing in several sources count
        // once. A failure of `memberOf` propagates.
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        await AddGroupIdsAsync(ids, "me/memberOf/microsoft.graph.group?$select=id&$top=999", ct)
            .ConfigureAwait(false);
        try
        {
            // A failure reading owned groups with kind Unknown, AccessDenied or NotFound is
            // ignored. The set then holds memberships and teams only.
            await AddGroupIdsAsync(ids, "me/ownedObjects/microsoft.graph.group?$select=id&$top=999", ct)
                .ConfigureAwait(false);
        }
        catch (RemoteException ex) when (ex.Kind is RemoteErrorKind.Unknown
            or RemoteErrorKind.AccessDenied or RemoteErrorKind.NotFound)
        {
        }
        try
        {
            // Team IDs are added as group IDs. AccessDenied or NotFound from the teams call is
            // ignored.
            foreach (RemoteTeam team in await GetJoinedTeamsAsync(ct).ConfigureAwait(false))
            {
                ids.Add(team.GroupId);
            }
        }
        catch (RemoteException ex) when (ex.Kind is RemoteErrorKind.AccessDenied or RemoteErrorKind.NotFound)
        {
        }
        return ids;
    }

    /// <summary>
    /// Follows nextLink pages and adds every string `id` found.
    /// </summary>
    private async Task AddGroupIdsAsync(HashSet<string> ids, string? url, CancellationToken ct)
    {
        while (url is not null)
        {
            JsonElement page = await GetJsonAsync(url, ct).ConfigureAwait(false);
            foreach (JsonElement e in page.GetProperty("value").EnumerateArray())
            {
                if (e.TryGetProperty("id", out JsonElement id) && id.GetString() is { } value)
                {
                    ids.Add(value);
                }
            }
            url = page.TryGetProperty("@odata.nextLink", out JsonElement next) ? next.GetString() : null;
        }
    }

    /// <summary>true, wenn der aktuelle Benutzer Websiteadministrator ist oder mindestens einer SharePoint-Gruppe der Website angehört.</summary>
    public async Task<bool> IsSiteMemberAsync(string siteUrl, CancellationToken ct)
    {
        // SharePoint REST call against the given site. `IsSiteAdmin` and the current user's groups
        // are expanded in one request.
        JsonElement response = await SpGetAsync(
            siteUrl.TrimEnd('/') + "/_api/web/currentuser?$select=IsSiteAdmin,Groups/Id&$expand=Groups",
            "Mitgliedschaft prüfen", ct).ConfigureAwait(false);
        // The verbose format wraps the object in `d`. Without it, the response itself is used.
        JsonElement d = response.TryGetProperty("d", out JsonElement inner) ? inner : response;
        if (d.TryGetProperty("IsSiteAdmin", out JsonElement admin) && admin.ValueKind == JsonValueKind.True)
        {
            return true;
        }
        if (!d.TryGetProperty("Groups", out JsonElement groups))
        {
            return false;
        }
        // nometadata returns `Groups` as an array, and verbose as `{results: [...]}`. Either form
        // counts as membership only when non-empty.
        if (groups.ValueKind == JsonValueKind.Array)
        {
            return groups.GetArrayLength() > 0;
        }
        return groups.ValueKind == JsonValueKind.Object
            && groups.TryGetProperty("results", out JsonElement results)
            && results.ValueKind == JsonValueKind.Array
            && results.GetArrayLength() > 0;
    }

    // ------------------------------------------------------------------ Websites und Bibliotheken

    private static string SiteDriveUrl(string siteId) =>
        $"sites/{Uri.EscapeDataString(siteId)}/drive?$select=id,name,webUrl,sharePointIds&$expand=root($select=id,webUrl)";

    /// <summary>
    /// Standardbibliotheken mehrerer Websites in $batch-Anfragen; Ergebnis oder Fehler je
    /// Website-Kennung, Reihenfolge wie in der Eingabe.
    /// </summary>
    public async Task<IReadOnlyList<RemoteResult<RemoteTarget>>> ResolveSiteDrivesAsync(
        IReadOnlyList<string> siteIds, CancellationToken ct)
    {
        // Same per-slot pairing as `ResolveGroupDrivesAsync`, with site IDs as keys.
        var responses = await BatchGetAsync(siteIds.Select(SiteDriveUrl).ToList(), ct).ConfigureAwait(false);
        return siteIds.Select((id, i) => Convert(id, responses[i], ToGroupTarget)).ToList();
    }

    /// <summary>
    /// Dokumentbibliotheken einer Website ohne Systembibliotheken, nach Namen sortiert.
    /// </summary>
    public async Task<IReadOnlyList<RemoteTarget>> GetSiteLibrariesAsync(string siteId, CancellationToken ct)
    {
        // The first page of drives plus any further pages are read before filtering.
        JsonElement page = await GetJsonAsync(
            $"sites/{Uri.EscapeDataString(siteId)}/drives?$select=id,name,webUrl,driveType", ct)
            .ConfigureAwait(false);
        List<string> driveIds = [];
        foreach (JsonElement drivePage in await FollowPagesAsync(page, ct).ConfigureAwait(false))
        foreach (JsonElement e in drivePage.GetProperty("value").EnumerateArray())
        {
            // Drives with another `driveType` are skipped. Drives that report no `driveType` at
            // all are kept.
            if (e.TryGetProperty("driveType", out JsonElement dt) && dt.GetString() != "documentLibrary")
            {
                continue;
            }
            string webUrl = Uri.UnescapeDataString(e.GetProperty("webUrl").GetString()!).TrimEnd('/');
            // The last unescaped URL segment is checked against the system-library names,
            // case-insensitively.
            if (SystemLibraries.Contains(webUrl[(webUrl.LastIndexOf('/') + 1)..]))
            {
                continue;
            }
            driveIds.Add(e.GetProperty("id").GetString()!);
        }
        // One batch for all kept libraries, to get the expanded root and `sharePointIds` needed by
        // `ToGroupTarget`.
        var responses = await BatchGetAsync(driveIds
            .Select(id => "drives/" + Uri.EscapeDataString(id) + "?$select=id,name,webUrl,sharePointIds&$expand=root($select=id,webUrl)")
            .ToList(), ct).ConfigureAwait(false);
        List<RemoteTarget> result = [];
        // Libraries whose batch entry failed are left out silently, so the result may be shorter
        // than the list of drives.
        foreach ((JsonElement? body, RemoteException? error) in responses)
        {
            if (error is null && body.HasValue)
            {
                result.Add(ToGroupTarget(body.Value));
            }
        }
        return result.OrderBy(t => t.DriveName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Browseradresse → Ziel: zuerst als Bibliothek bzw. Ordner; bei einer Seitenbibliothek oder
    /// ohne Treffer die Standardbibliothek der nächstgelegenen Website entlang des Pfads.
    /// </summary>
    public async Task<RemoteTarget> ResolveEntryUrlAsync(string url, CancellationToken ct)
    {
        RemoteException? wrongKind = null;
        try
        {
            RemoteTarget target = await ResolveAsync(url, ct).ConfigureAwait(false);
            // A Pages or SitePages library is not accepted as a target. It falls through to the
            // site fallback with no stored error.
            if (!IsPagesLibrary(target))
            {
                return target;
            }
        }
        catch (RemoteException ex) when (ex.Kind is RemoteErrorKind.NotFound or RemoteErrorKind.AccessDenied)
        {
            wrongKind = ex;
        }
        SharePointUrl parts = SharePointUrl.Parse(url);
        string[] segments = parts.FullPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // For `/sites/x/...` and `/teams/x/...` paths, probing stops at two segments, so the
        // tenant root site is never the fallback. Other paths go down to depth 0, the root site.
        int minimum = segments.Length >= 2 && (segments[0].Equals("sites", StringComparison.OrdinalIgnoreCase)
                      || segments[0].Equals("teams", StringComparison.OrdinalIgnoreCase))
            ? 2
            : 0;
        // Tries the deepest path first. For example, `/sites/a/Lib/Sub` probes `/sites/a/Lib/Sub`,
        // then `/sites/a/Lib`, then `/sites/a`. The first site that resolves returns its default
        // library.
        for (int depth = segments.Length; depth >= minimum; depth--)
        {
            string sitePath = depth == 0 ? "" : "/" + string.Join('/', segments.Take(depth));
            try
            {
                JsonElement site = await GetJsonAsync(sitePath.Length > 0
                    ? $"sites/{parts.Host}:{EscapePath(sitePath)}?$select=id"
                    : $"sites/{parts.Host}?$select=id", ct).ConfigureAwait(false);
                // An error while reading the site's drive propagates, unless it is NotFound or
                // AccessDenied, in which case the next shallower path is probed.
                return ToGroupTarget(await GetJsonAsync(
                    SiteDriveUrl(site.GetProperty("id").GetString()!), ct).ConfigureAwait(false));
            }
            catch (RemoteException ex) when (ex.Kind is RemoteErrorKind.NotFound or RemoteErrorKind.AccessDenied)
            {
                // A stored error with a status code is kept. Otherwise each probe error replaces
                // it, so in practice the first error carrying a status decides the final message.
                if (wrongKind?.StatusCode is null)
                {
                    wrongKind = ex;
                }
            }
        }
        // The final kind is the stored error's kind, or NotFound. AccessDenied gets its own text,
        // and the status defaults to 404 when no error was stored.
        throw new RemoteException(
            wrongKind?.Kind ?? RemoteErrorKind.NotFound,
            wrongKind?.Kind == RemoteErrorKind.AccessDenied
                ? $"Kein Zugriff auf die Website bzw. Bibliothek, oder sie existiert nicht ({wrongKind.ShortText})."
                : $"Weder Bibliothek noch Website gefunden{(wrongKind is { StatusCode: not null } ? $" ({wrongKind.ShortText})" : "")}. Website gelöscht, URL falsch oder kein Zugriff.",
            wrongKind?.StatusCode ?? 404, wrongKind, wrongKind?.ErrorCode);
    }

    /// <summary>
    /// Compares the unescaped address without its trailing slash. Endings `/SitePages` and `/Pages`
    /// count, case-insensitively.
    /// </summary>
    private static bool IsPagesLibrary(RemoteTarget t)
    {
        string webUrl = Uri.UnescapeDataString(t.WebUrl).TrimEnd('/');
        return webUrl.EndsWith("/SitePages", StringComparison.OrdinalIgnoreCase)
            || webUrl.EndsWith("/Pages", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Base of all SharePoint REST calls for a site. Trailing slashes are trimmed so that no double
    /// slash appears.
    /// </summary>
    private static string Web(string siteUrl) => siteUrl.TrimEnd('/') + "/_api/web";

    /// <summary>Listenpfad der REST-API über GUID oder Titel.</summary>
    private static string ListPath(string list) =>
        Guid.TryParse(list.Trim('{', '}'), out Guid guid)
            ? $"lists(guid'{guid:D}')"
            : "lists/GetByTitle('" + Uri.EscapeDataString(list.Replace("'", "''", StringComparison.Ordinal)) + "')";

    /// <summary>Titel einer Website.</summary>
    public async Task<string> GetWebTitleAsync(string siteUrl, CancellationToken ct)
    {
        JsonElement response = await SpGetAsync(Web(siteUrl) + "?$select=Title,Url", "Website lesen", ct)
            .ConfigureAwait(false);
        return response.TryGetProperty("Title", out JsonElement title) ? title.GetString() ?? "" : "";
    }

    public async Task<IReadOnlyList<RemoteList>> GetListsAsync(string siteUrl, CancellationToken ct)
    {
        // Hidden lists are filtered on the server, up to 5000 lists in one request. The result is
        // sorted by title.
        JsonElement page = await SpGetAsync(Web(siteUrl)
            + "/lists?$select=Id,Title,BaseTemplate,ItemCount,Hidden&$filter=Hidden eq false&$top=5000",
            "Listen lesen", ct).ConfigureAwait(false);
        return Values(page).Select(ToList).OrderBy(l => l.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<RemoteList> GetListAsync(string siteUrl, string list, CancellationToken ct)
    {
        // `ListPath` picks GUID addressing when `list` parses as a GUID, braces allowed. Otherwise
        // it uses `GetByTitle`, where a title like `Bob's` is sent as `'Bob''s'`, escaped.
        JsonElement response = await SpGetAsync(Web(siteUrl) + "/" + ListPath(list)
            + "?$select=Id,Title,BaseTemplate,ItemCount", "Liste lesen", ct).ConfigureAwait(false);
        return ToList(response);
    }

    /// <summary>
    /// `Id` and `Title` are required. `BaseTemplate` and `ItemCount` fall back to 0 when missing or
    /// non-numeric.
    /// </summary>
    private static RemoteList ToList(JsonElement e) => new(
        e.GetProperty("Id").GetString()!,
        e.GetProperty("Title").GetString() ?? "",
        e.TryGetProperty("BaseTemplate", out JsonElement t) && t.ValueKind == JsonValueKind.Number ? t.GetInt32() : 0,
        e.TryGetProperty("ItemCount", out JsonElement c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0);

    public async Task<IReadOnlyList<RemoteListField>> GetListFieldsAsync(string siteUrl, string listId,
        CancellationToken ct)
    {
        JsonElement page = await SpGetAsync(Web(siteUrl) + "/" + ListPath(listId)
            + "/fields?$select=InternalName,Title,TypeAsString,Hidden,ReadOnlyField&$filter=Hidden eq false",
            "Spalten lesen", ct).ConfigureAwait(false);
        // Only non-hidden fields are returned, sorted by title. `ReadOnlyField` is true only for
        // the JSON literal true.
        return Values(page)
            .Select(f => new RemoteListField(
                f.GetProperty("InternalName").GetString()!,
                f.GetProperty("Title").GetString() ?? "",
                f.GetProperty("TypeAsString").GetString() ?? "",
                f.TryGetProperty("ReadOnlyField", out JsonElement ro) && ro.ValueKind == JsonValueKind.True))
            .OrderBy(f => f.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Listeneinträge, deren Personenspalte den aktuellen Benutzer enthält, seitenweise über CAML abgefragt.</summary>
    public async Task<ListQueryResult> QueryListItemsAsync(ListQuery query, CancellationToken ct)
    {
        // The list is resolved by title or GUID first, and its fields are then read by list ID.
        // Person, URL and title columns must all exist, or the query fails with NotFound.
        RemoteList list = await GetListAsync(query.SiteUrl, query.List, ct).ConfigureAwait(false);
        IReadOnlyList<RemoteListField> fields = await GetListFieldsAsync(query.SiteUrl, list.Id, ct).ConfigureAwait(false);
        // Internal names are matched before display titles. For example, a column `Owner` with the
        // title `Owner` is found by either.
        RemoteListField person = Find(query.PersonField, "Personenfeld");
        if (!person.IsPerson)
        {
            throw new RemoteException(RemoteErrorKind.Unknown,
                $"Die Spalte „{person.Title}“ ist keine Person-oder-Gruppe-Spalte (Typ {person.TypeAsString}).");
        }
        RemoteListField urlField = Find(query.UrlField, "URL-Feld");
        RemoteListField titleField = Find(query.TitleField, "Titelfeld");
        // Only the ID, title and URL columns are requested in the view.
        string[] viewFields = ["ID", titleField.InternalName, urlField.InternalName];
        // The first view is kept for the result as well as for page 0.
        string firstXml = CamlFilter.BuildViewXml(person.InternalName, person.IsMultiPerson,
            query.ExtraCaml, viewFields, afterId: 0);
        List<RemoteListItem> items = [];
        int after = 0;
        // Paging is by the highest ID seen so far (`afterId`), for at most 200 pages. Each page's
        // view asks for items after that ID.
        for (int page = 0; page < 200; page++)
        {
            string viewXml = page == 0
                ? firstXml
                : CamlFilter.BuildViewXml(person.InternalName, person.IsMultiPerson,
                    query.ExtraCaml, viewFields, after);
            // `$select` mirrors the view fields. Column names are escaped for the query string.
            string url = $"{Web(query.SiteUrl)}/lists(guid'{list.Id}')/GetItems?$select=Id,"
                       + $"{Uri.EscapeDataString(titleField.InternalName)},"
                       + $"{Uri.EscapeDataString(urlField.InternalName)}";
            string body = JsonSerializer.Serialize(new { query = new { ViewXml = viewXml } });
            List<JsonElement> rows = Values(await SpPostAsync(url, body,
                "Listeneinträge abfragen", ct).ConfigureAwait(false)).ToList();
            foreach (JsonElement row in rows)
            {
                // The ID is read from `Id` or `ID`, whichever is numeric. Otherwise it is 0, and
                // such a row leaves the paging position unchanged.
                int id = row.TryGetProperty("Id", out JsonElement idValue) && idValue.ValueKind == JsonValueKind.Number
                    ? idValue.GetInt32()
                    : row.TryGetProperty("ID", out JsonElement idAlt) && idAlt.ValueKind == JsonValueKind.Number
                        ? idAlt.GetInt32()
                        : 0;
                items.Add(new RemoteListItem(id, Text(row, titleField.InternalName),
                    UrlValue(row, urlField.InternalName)));
                // Tracks the largest ID, independent of row order within the page.
                after = Math.Max(after, id);
            }
            // eine kurze Seite bedeutet Ende
            if (rows.Count < SearchPageSize)
            {
                break;
            }
        }
        return new ListQueryResult(items, firstXml, list.Id, list.Title, person.IsMultiPerson);

        // Throws NotFound naming the list, the column and its role when neither the internal name
        // nor the title matches.
        RemoteListField Find(string name, string label) =>
            fields.FirstOrDefault(f => f.InternalName.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? fields.FirstOrDefault(f => f.Title.Equals(name, StringComparison.CurrentCultureIgnoreCase))
            ?? throw new RemoteException(RemoteErrorKind.NotFound,
                $"Die Liste „{list.Title}“ hat keine Spalte „{name}“ ({label}).");
    }

    /// <summary>
    /// Strings are returned as is and numbers as their JSON text. Other kinds and missing fields
    /// give null.
    /// </summary>
    private static string? Text(JsonElement row, string field)
    {
        return row.TryGetProperty(field, out JsonElement value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.ToString(),
                _ => null,
            }
            : null;
    }

    private static string? UrlValue(JsonElement row, string field)
    {
        if (!row.TryGetProperty(field, out JsonElement value))
        {
            return null;
        }
        // Hyperlink-Spalte als Objekt {Description, Url} oder als Text, in dem die erste https-Adresse zählt
        if (value.ValueKind == JsonValueKind.Object)
        {
            return value.TryGetProperty("Url", out JsonElement url) && url.ValueKind == JsonValueKind.String
                ? url.GetString()
                : null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        string raw = value.GetString()!.Trim();
        int start = raw.IndexOf("https://", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return raw.Length == 0 ? null : raw;
        }
        int end = raw.IndexOfAny([',', ' ', '\n', '\r', '\t'], start);
        return end < 0 ? raw[start..] : raw[start..end];
    }

    // ------------------------------------------------------------------ HTTP

    private static IEnumerable<JsonElement> Values(JsonElement body)
    {
        // Accepts the nometadata shape `{value: [...]}` and the verbose shape `{d: {results:
        // [...]}}`. Anything else yields an empty sequence.
        if (body.TryGetProperty("value", out JsonElement value) && value.ValueKind == JsonValueKind.Array)
        {
            return value.EnumerateArray();
        }
        if (body.TryGetProperty("d", out JsonElement d) && d.TryGetProperty("results", out JsonElement results))
        {
            return results.EnumerateArray();
        }
        return Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Asks for nometadata JSON, the shape most readers in this class expect first.
    /// </summary>
    private async Task<JsonElement> SpGetAsync(string url, string what, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("application/json;odata=nometadata");
        return await SpSendAsync(request, what, ct).ConfigureAwait(false);
    }

    private async Task<JsonElement> SpPostAsync(string url, string json, string what, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8),
        };
        // The content type is replaced after construction so that it carries the odata parameter
        // instead of StringContent's default type.
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json;odata=nometadata");
        request.Headers.Accept.ParseAdd("application/json;odata=nometadata");
        return await SpSendAsync(request, what, ct).ConfigureAwait(false);
    }

    private async Task<JsonElement> SpSendAsync(HttpRequestMessage request, string what, CancellationToken ct)
    {
        using HttpResponseMessage response = await _api.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check, so its text is available for `SpException` on
        // failure.
        string raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw SpException(response.StatusCode, response.ReasonPhrase, raw, what);
        }
        using JsonDocument document = JsonDocument.Parse(raw.Length == 0 ? "{}" : raw);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Error mapping for SharePoint REST responses. Reason phrase, or status name, is the default
    /// message, and a JSON error body can supply code and message.
    /// </summary>
    internal static RemoteException SpException(HttpStatusCode status, string? reason, string raw, string what)
    {
        string? code = null;
        string message = reason ?? status.ToString();
        try
        {
            using JsonDocument document = JsonDocument.Parse(raw);
            JsonElement root = document.RootElement;
            // SharePoint REST puts errors under `odata.error`, while other responses use `error`.
            // Anything else leaves the defaults.
            JsonElement error = root.TryGetProperty("odata.error", out JsonElement oe) ? oe
                : root.TryGetProperty("error", out JsonElement e) ? e : default;
            if (error.ValueKind == JsonValueKind.Object)
            {
                if (error.TryGetProperty("code", out JsonElement c) && c.GetString() is { } s)
                {
                    // Only the last comma-separated part of the code is kept. For example, `A, B`
                    // becomes `B`.
                    code = s.Split(',')[^1].Trim();
                }
                if (error.TryGetProperty("message", out JsonElement m))
                {
                    // The message may be an object `{value: ...}` or plain text. Both forms are
                    // accepted.
                    message = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("value", out JsonElement v)
                        ? v.GetString() ?? message
                        : m.ToString();
                }
            }
        }
        catch (JsonException)
        {
        }
        // This mapping does not distinguish 409, 412, 423, 413 and 507. Those statuses become
        // Unknown here, unlike in `ToException`.
        RemoteErrorKind kind = status switch
        {
            HttpStatusCode.Unauthorized => RemoteErrorKind.Unauthorized,
            HttpStatusCode.Forbidden => RemoteErrorKind.AccessDenied,
            HttpStatusCode.NotFound => RemoteErrorKind.NotFound,
            HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable => RemoteErrorKind.Throttled,
            HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout
                => RemoteErrorKind.ServerError,
            _ => RemoteErrorKind.Unknown,
        };
        // Message format is "context: status message". For example, `Listen lesen: 403 Access
        // denied.`
        return new RemoteException(kind, $"{what}: {(int)status} {message}", (int)status, null, code);
    }

    // ------------------------------------------------------------------ Ausschlüsse

    /// <summary>Websitevorlagen, die nicht als Ziel angeboten werden, mit Begründung.</summary>
    private static readonly Dictionary<string, string> ExcludedTemplates = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SPSPERS"] = "persönliche Website (OneDrive)",
        ["SPSMSITEHOST"] = "Host der persönlichen Websites",
        ["TEAMCHANNEL"] = "Website eines privaten bzw. freigegebenen Kanals (erscheint über die Teams-Automatik)",
        ["APPCATALOG"] = "App-Katalog",
        ["SRCHCEN"] = "Suchcenter",
        ["SRCHCENTERLITE"] = "Suchcenter",
        ["REDIRECTSITE"] = "Weiterleitungswebsite",
        ["TENANTADMIN"] = "SharePoint Admin Center",
        ["EDISC"] = "eDiscovery-Center",
        ["POINTPUBLISHINGHUB"] = "Systemwebsite",
        ["POINTPUBLISHINGPERSONAL"] = "Systemwebsite",
        ["POINTPUBLISHINGTOPIC"] = "Systemwebsite",
    };

    /// <summary>Systembibliotheken (letztes URL-Segment), die nicht als Ziel angeboten werden.</summary>
    private static readonly HashSet<string> SystemLibraries = new(StringComparer.OrdinalIgnoreCase)
    {
        "SiteAssets", "Style Library", "FormServerTemplates", "SitePages",
        "_catalogs", "PreservationHoldLibrary", "IWConvertedForms", "Pages",
    };

    /// <summary>
    /// Same rule as the date helper in `ToItem`: missing or non-string values become `UnixEpoch`,
    /// and parsed values are adjusted to UTC.
    /// </summary>
    internal static DateTime ParseUtc(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? DateTime.Parse(v.GetString()!, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal)
            : DateTime.UnixEpoch;

    // verbose-Form: Arrays stecken in {"results": [...]}
    internal static JsonElement UnwrapResults(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty("results", out JsonElement r) ? r : e;
}
