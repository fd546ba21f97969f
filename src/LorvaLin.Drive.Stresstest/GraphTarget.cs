/*
 * Reaches a SharePoint document library through Microsoft Graph so a stress-test run can compare
 * what actually arrived there. The static entry points LoginAsync, ConnectAsync and
 * InspectSiteAsync each build an instance whose MSAL public client is hooked to the tool's token
 * cache. ConnectAsync then resolves the target URL into a drive id and a base path, and
 * MarkerExistsAsync, ListAsync and DownloadAsync build every item address from those two fields.
 * Every Graph call passes through SendAsync, which attaches a current bearer token and retries
 * throttling and network failures. Each instance owns its HttpClient and is released through
 * Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Identity.Client;
using Microsoft.Win32;

namespace LorvaLin.Drive.Stresstest;

/// <summary>Ziel-Zugriff direkt über Microsoft Graph (Bibliothek einer Website).</summary>
internal sealed class GraphTarget : ITargetView, IDisposable
{
    /// <summary>Gemeinsamer öffentlicher Client (erbt die Anmeldung des Treibers).</summary>
    public static (string? ClientId, string? TenantId) DiscoverIds(Options opt)
    {
        // Explicit options take precedence. Each id falls back to a later source only while it is
        // still null, so the order is options, then the machine policy registry key, then the
        // shared config file.
        var clientId = opt.ClientId;
        var tenantId = opt.TenantId;
        // OpenSubKey yields null when the key is absent, and the null-conditional access then
        // leaves the ids unchanged. A value that is not a string also becomes null through the as
        // cast.
        using (var machine = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive"))
        {
            clientId ??= machine?.GetValue("ClientId") as string;
            tenantId ??= machine?.GetValue("TenantId") as string;
        }
        var cfg = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "LorvaLin.Drive", "config.json");
        // The config file is read only while at least one id is still missing. A property holding
        // JSON null still leaves that id null.
        if ((clientId is null || tenantId is null) && File.Exists(cfg))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(cfg));
            if (clientId is null && doc.RootElement.TryGetProperty("ClientId", out var cc))
            {
                clientId = cc.GetString();
            }
            if (tenantId is null && doc.RootElement.TryGetProperty("TenantId", out var ct))
            {
                tenantId = ct.GetString();
            }
        }
        // Either element may still be null here, and the caller has to handle that.
        return (clientId, tenantId);
    }
    /// <summary>
    /// The .default scope requests the Graph permissions already consented for this client id
    /// rather than naming individual permissions.
    /// </summary>
    private static readonly string[] Scopes = ["https://graph.microsoft.com/.default"];

    /// <summary>
    /// Relative request paths such as "sites/..." resolve below v1.0 because the base address ends
    /// with a slash. The long timeout covers file contents streamed in DownloadAsync.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri("https://graph.microsoft.com/v1.0/"),
        Timeout = TimeSpan.FromMinutes(30),
    };
    private readonly IPublicClientApplication _app;
    private string? _driveId;
    private string _basePath = "";
    private readonly string _runId;
    private readonly bool _interactive;

    /// <summary>
    /// The loopback redirect URI lets the system browser hand the sign-in result back to this
    /// process during interactive acquisition.
    /// </summary>
    private GraphTarget(string clientId, string tenantId, string runId, bool interactive)
    {
        _runId = runId;
        _interactive = interactive;
        _app = PublicClientApplicationBuilder.Create(clientId)
            .WithTenantId(tenantId)
            .WithRedirectUri("http://localhost")
            .Build();
    }

    /// <summary>Klinkt ein und hält die Anmeldung im Cache des Werkzeugs fest.</summary>
    private static async Task<GraphTarget> CreateAsync(
        string clientId, string tenantId, string runId, bool interactive)
    {
        var gt = new GraphTarget(clientId, tenantId, runId, interactive);
        // The cache is attached before any token request, so silent acquisition can find an
        // account stored by an earlier login run.
        await ToolTokenCache.AttachAsync(gt._app, tenantId).ConfigureAwait(false);
        return gt;
    }

    /// <summary>Meldet das Werkzeug einmalig interaktiv an (für unbeaufsichtigte Läufe).</summary>
    public static async Task<int> LoginAsync(string clientId, string tenantId,
        Action<string> write, CancellationToken ct)
    {
        // Forced to interactive so that a browser sign-in happens whenever the cache holds no
        // usable account. The run id is only a label here and addresses no items.
        using var gt = await CreateAsync(clientId, tenantId, "anmelden", interactive: true)
            .ConfigureAwait(false);
        await gt.TokenAsync(ct).ConfigureAwait(false);
        // The first cached account is reported. Without one, the username part of the message is
        // left out.
        var account = (await gt._app.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault();
        write($"Angemeldet{(account?.Username is null ? "" : " als " + account.Username)}. " +
            $"Token-Cache: {ToolTokenCache.PathFor(tenantId)}");
        // Always returns 0, because failures surface as exceptions rather than as an exit code.
        return 0;
    }

    /// <summary>Verbindet zur Site und ermittelt die Ziel-Bibliothek per Graph.</summary>
    public static async Task<GraphTarget> ConnectAsync(
        string clientId, string tenantId, string targetUrl, string runId, bool interactive,
        CancellationToken ct)
    {
        var gt = await CreateAsync(clientId, tenantId, runId, interactive).ConfigureAwait(false);
        // The token is fetched before any lookup, so a missing login fails before the URL is
        // resolved.
        await gt.TokenAsync(ct).ConfigureAwait(false);
        await gt.ResolveAsync(targetUrl, ct).ConfigureAwait(false);
        return gt;
    }

    private async Task<string> TokenAsync(CancellationToken ct)
    {
        // Silent acquisition uses the first cached account. With no account, MSAL raises
        // MsalUiRequiredException and control moves to the catch block.
        var accounts = await _app.GetAccountsAsync().ConfigureAwait(false);
        try
        {
            var result = await _app.AcquireTokenSilent(Scopes, accounts.FirstOrDefault())
                .ExecuteAsync(ct).ConfigureAwait(false);
            return result.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            // Non-interactive runs must not wait on a browser. They fail with
            // LoginRequiredException, whose message tells the operator to run the login command
            // first.
            if (!_interactive)
            {
                throw new LoginRequiredException(
                    "Keine gültige Anmeldung im Token-Cache des Werkzeugs. " +
                    "Läufe über 1 Stunde bzw. ohne angemeldeten Benutzer melden sich nicht im " +
                    "Browser an. Vorher einmal „LorvaLin.Drive.Stresstest.exe --anmelden“ ausführen.");
            }
            Console.WriteLine("Anmeldung für die Gegenprobe im Browser …");
            // Uses the system browser rather than an embedded web view, which pairs with the
            // localhost redirect URI configured in the constructor.
            var interactive = await _app.AcquireTokenInteractive(Scopes)
                .WithUseEmbeddedWebView(false)
                .ExecuteAsync(ct).ConfigureAwait(false);
            return interactive.AccessToken;
        }
    }

    /// <summary>Führt eine Graph-Anfrage mit Wiederholung bei Drosselung/Aussetzern aus.</summary>
    private async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> create, CancellationToken ct,
        HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
    {
        // attempt counts retries for both network exceptions and throttling codes together. That
        // allows at most 8 retries, so a request is sent at most 9 times.
        var attempt = 0;
        while (true)
        {
            // The factory builds a new request on every pass, because an HttpRequestMessage cannot
            // be sent twice. Each copy is disposed at the end of its iteration.
            using var request = create();
            // The token is fetched on every attempt, so a request sent after a long backoff does
            // not carry an expired token.
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", await TokenAsync(ct).ConfigureAwait(false));
            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, option, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException) when (attempt < 8)
            {
                // Backoff is 2 << attempt seconds, giving 2, 4, 8, 16 and 32 seconds, then capped
                // at 60 for attempts 5 to 7. Once attempt reaches 8 the filter no longer matches
                // and the exception propagates.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(60, 2 << attempt)), ct)
                    .ConfigureAwait(false);
                attempt++;
                continue;
            }
            var code = (int)response.StatusCode;
            // A Retry-After header given as a delta is honoured. A header with an absolute date
            // has no Delta, so the same exponential fallback applies.
            if ((code is 429 or 503 or 504) && attempt < 8)
            {
                var wait = response.Headers.RetryAfter?.Delta
                           ?? TimeSpan.FromSeconds(Math.Min(60, 2 << attempt));
                response.Dispose();
                await Task.Delay(wait, ct).ConfigureAwait(false);
                attempt++;
                continue;
            }
            // Every other status, including errors, goes back to the caller undisposed. So does
            // the last throttled response once the 8 retries are used up.
            return response;
        }
    }

    /// <summary>Ruft JSON ab; gibt <c>null</c> bei 404 zurück.</summary>
    private async Task<JsonElement?> GetJsonAsync(string url, CancellationToken ct)
    {
        // The lambda lets SendAsync build a fresh GET for each retry.
        using var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
        // A 404 becomes null, so callers treat a missing site, list or item as absent rather than
        // as an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Graph {(int)response.StatusCode} {response.ReasonPhrase}: {url}");
        }
        using var doc = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // Clone detaches the element from the JsonDocument, which is disposed when the method
        // returns.
        return doc.RootElement.Clone();
    }

    /// <summary>Kodiert je Pfadteil einzeln, damit „/“ als Trenner erhalten bleibt.</summary>
    private static string Escape(string path) =>
        string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString));

    /// <summary>Setzt den Bereich unter einer Wurzel zusammen.</summary>
    private string ItemPath(string relative) =>
        string.Join('/', new[] { _basePath, relative.Replace('\\', '/') }
            .Where(s => s.Length > 0));

    /// <summary>Löst die Ziel-URL in eine Bibliothek auf.</summary>
    private async Task ResolveAsync(string targetUrl, CancellationToken ct)
    {
        var uri = new Uri(targetUrl);
        var parts = Uri.UnescapeDataString(uri.AbsolutePath).Trim('/').Split('/');
        if (parts.Length < 2 || parts[0] is not ("sites" or "teams"))
        {
            throw new ArgumentException(
                $"Ziel-URL nicht erkannt (erwartet …/sites/<Name>/<Bibliothek>): {targetUrl}");
        }
        // Uses Graph's host:/path form to address a site by its server-relative URL.
        var site = await GetJsonAsync($"sites/{uri.Host}:/{parts[0]}/{Uri.EscapeDataString(parts[1])}?$select=id,webUrl", ct)
            .ConfigureAwait(false)
            ?? throw new ArgumentException($"Website nicht gefunden: {targetUrl}");
        var siteId = site.GetProperty("id").GetString()!;
        var drives = await GetJsonAsync($"sites/{siteId}/drives?$select=id,name,webUrl", ct)
            .ConfigureAwait(false);
        // The whole target URL is unescaped and trimmed, so it compares directly with each
        // library's unescaped webUrl.
        var wanted = Uri.UnescapeDataString(targetUrl).TrimEnd('/');
        // A library matches when its URL equals the target or is a folder prefix of it. The
        // appended "/" stops a library "Docs" from matching a target under "Docs2". When several
        // libraries match, the longest webUrl wins, which is the most specific one.
        var best = drives!.Value.GetProperty("value").EnumerateArray()
            .Select(d => (
                Id: d.GetProperty("id").GetString()!,
                Web: Uri.UnescapeDataString(d.GetProperty("webUrl").GetString()!).TrimEnd('/')))
            .Where(d => wanted.Equals(d.Web, StringComparison.OrdinalIgnoreCase)
                        || wanted.StartsWith(d.Web + "/", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.Web.Length)
            .FirstOrDefault();
        // FirstOrDefault on an empty sequence of tuples returns the default tuple, whose Id is
        // null.
        if (best.Id is null)
        {
            throw new ArgumentException($"Keine Bibliothek zur Ziel-URL gefunden: {targetUrl}");
        }
        _driveId = best.Id;
        // The base path is whatever follows the library URL and its slash. For example, library
        // …/Shared Documents with target …/Shared Documents/Sub/A gives "Sub/A". An exact match
        // gives "", which is the library root.
        _basePath = wanted.Length <= best.Web.Length ? "" : wanted[(best.Web.Length + 1)..];
    }

    /// <summary>Zeigt die Zielstruktur zur Vorbereitung der Zuordnung.</summary>
    public static async Task<int> InspectSiteAsync(
        string clientId, string tenantId, string siteUrl, bool interactive,
        Action<string> write, CancellationToken ct)
    {
        // No ConnectAsync happens here, so _driveId stays unset. Only GetJsonAsync with explicit
        // drive ids is used.
        using var gt = await CreateAsync(clientId, tenantId, "zielinfo", interactive)
            .ConfigureAwait(false);
        var uri = new Uri(siteUrl);
        var parts = Uri.UnescapeDataString(uri.AbsolutePath).Trim('/').Split('/');
        if (parts.Length < 2 || parts[0] is not ("sites" or "teams"))
        {
            write("Website-URL nicht erkannt (erwartet …/sites/<Name>): " + siteUrl);
            return 2;
        }
        // Only a warning. The inspection still runs to the end.
        if (!siteUrl.Contains("CTD-Stresstest", StringComparison.OrdinalIgnoreCase))
        {
            write("WARNUNG: Die URL enthält nicht „CTD-Stresstest“; die Sicherheitssperre " +
                  "würde jeden Lauf ablehnen.");
        }
        var site = await gt.GetJsonAsync(
                $"sites/{uri.Host}:/{parts[0]}/{Uri.EscapeDataString(parts[1])}?$select=id,webUrl,displayName", ct)
            .ConfigureAwait(false);
        if (site is null)
        {
            write("Website nicht gefunden: " + siteUrl);
            return 2;
        }
        write($"Website: {site.Value.GetProperty("displayName").GetString()} " +
              $"({site.Value.GetProperty("webUrl").GetString()})");
        var drives = await gt.GetJsonAsync(
                $"sites/{site.Value.GetProperty("id").GetString()}/drives?$select=id,name,webUrl", ct)
            .ConfigureAwait(false);
        var marked = 0;
        foreach (var drive in drives!.Value.GetProperty("value").EnumerateArray())
        {
            var id = drive.GetProperty("id").GetString()!;
            write("");
            write($"Bibliothek „{drive.GetProperty("name").GetString()}“: " +
                  $"{drive.GetProperty("webUrl").GetString()}");
            // The marker is looked up at each library's root, not below any base path.
            var marker = await gt.GetJsonAsync(
                    $"drives/{id}/root:/{Uri.EscapeDataString("_STRESSTEST-ZIEL.txt")}?$select=id,size", ct)
                .ConfigureAwait(false);
            write(marker is null
                ? "  Markierung _STRESSTEST-ZIEL.txt: FEHLT"
                : "  Markierung _STRESSTEST-ZIEL.txt: vorhanden");
            if (marker is not null)
            {
                marked++;
            }
            // Spalten der Bibliothek, inkl. Standardwert und Typdetails.
            var columns = await gt.GetJsonAsync(
                    $"drives/{id}/list?$select=id&$expand=columns", ct)
                .ConfigureAwait(false);
            // A missing list or a missing columns property marks the columns as unreadable and
            // skips to the next library. The marker count for this library has already been taken.
            if (columns is null
                || !columns.Value.TryGetProperty("columns", out var cols))
            {
                write("  Spalten: nicht lesbar");
                continue;
            }
            // Keeps editable, visible columns. Read-only, hidden and sealed columns are dropped,
            // along with the listed internal names. A missing flag counts as false.
            var custom = cols.EnumerateArray()
                .Where(c => !(c.TryGetProperty("readOnly", out var ro) && ro.GetBoolean())
                            && !(c.TryGetProperty("hidden", out var hid) && hid.GetBoolean())
                            && !(c.TryGetProperty("sealed", out var sealedCol) && sealedCol.GetBoolean())
                            && c.GetProperty("name").GetString()
                                is not ("Title" or "FileLeafRef" or "_ExtendedDescription"
                                    or "MediaServiceImageTags" or "lcf76f155ced4ddcb4097134ff3c332f"
                                    or "TaxCatchAll"))
                .ToList();
            if (custom.Count == 0)
            {
                write("  Eigene Spalten: keine");
            }
            foreach (var c in custom)
            {
                string kind;
                // The first type facet found decides the label. Choice columns also list their
                // options.
                if (c.TryGetProperty("choice", out var ch))
                {
                    kind = "Auswahl (" + string.Join(", ",
                        ch.GetProperty("choices").EnumerateArray().Select(x => x.GetString())) + ")";
                }
                else if (c.TryGetProperty("text", out _))
                {
                    kind = "Text";
                }
                else if (c.TryGetProperty("number", out _))
                {
                    kind = "Zahl";
                }
                else if (c.TryGetProperty("dateTime", out _))
                {
                    kind = "Datum";
                }
                else
                {
                    kind = "anderer Typ";
                }
                // A default is shown only when defaultValue is an object with a value property.
                // Otherwise the line prints KEINER.
                var def = c.TryGetProperty("defaultValue", out var dv) && dv.ValueKind == JsonValueKind.Object
                    && dv.TryGetProperty("value", out var dvv) ? dvv.GetString() : null;
                write($"  Spalte „{c.GetProperty("displayName").GetString()}“ " +
                      $"(intern {c.GetProperty("name").GetString()}): {kind}, Standardwert " +
                      (string.IsNullOrEmpty(def) ? "KEINER" : $"„{def}“"));
            }
        }
        write("");
        write(marked > 0
            ? $"Ergebnis: {marked} Bibliothek(en) mit Markierung."
            : "Ergebnis: keine Bibliothek mit Markierung – ein Lauf wäre gesperrt.");
        // Returns 0 when at least one library carries the marker, and 2 otherwise. That is the
        // same code used for an unrecognised URL or a missing site.
        return marked > 0 ? 0 : 2;
    }

    /// <summary>Prüft, ob die Markierung im Ziel vorhanden ist.</summary>
    public async Task<bool> MarkerExistsAsync(CancellationToken ct)
    {
        // The marker is resolved under the base path. With a folder as target, it has to sit in
        // that folder rather than at the library root.
        var r = await GetJsonAsync(
            $"drives/{_driveId}/root:/{Escape(ItemPath("_STRESSTEST-ZIEL.txt"))}?$select=id", ct)
            .ConfigureAwait(false);
        return r is not null;
    }

    /// <summary>Listet alle Einträge im Bereich dieses Laufs.</summary>
    public async Task<Dictionary<string, TargetEntry>> ListAsync(CancellationToken ct)
    {
        // Keys compare case-insensitively, so two names that differ only in case end up as one
        // entry.
        var result = new Dictionary<string, TargetEntry>(StringComparer.OrdinalIgnoreCase);
        // The run's area is _stress/<runId> below the base path. If that folder does not exist, an
        // empty dictionary is returned.
        var rootPath = ItemPath("_stress/" + _runId);
        var start = await GetJsonAsync(
            $"drives/{_driveId}/root:/{Escape(rootPath)}?$select=id", ct).ConfigureAwait(false);
        if (start is null)
        {
            return result;
        }
        // Breadth-first walk. Each queue entry pairs a folder id with its path relative to the run
        // folder, joined with backslashes, for example "A\B\c.txt".
        var queue = new Queue<(string Id, string Rel)>();
        queue.Enqueue((start.Value.GetProperty("id").GetString()!, ""));
        while (queue.Count > 0)
        {
            var (id, rel) = queue.Dequeue();
            // Large pages keep the number of round trips low, and the inner loop follows nextLink
            // until no further page is given.
            var url = $"drives/{_driveId}/items/{id}/children"
                      + "?$select=id,name,size,file,folder&$top=999";
            while (url is not null)
            {
                var page = await GetJsonAsync(url, ct).ConfigureAwait(false);
                // A folder that answers 404 ends paging for that folder only. The rest of the walk
                // continues.
                if (page is null)
                {
                    break;
                }
                foreach (var item in page.Value.GetProperty("value").EnumerateArray())
                {
                    var name = item.GetProperty("name").GetString()!;
                    var rel2 = rel.Length == 0 ? name : rel + "\\" + name;
                    // A folder facet marks folders. Files without a quickXorHash keep a null hash
                    // for the second pass below.
                    var isFolder = item.TryGetProperty("folder", out _);
                    string? hash = null;
                    if (item.TryGetProperty("file", out var f)
                        && f.TryGetProperty("hashes", out var h)
                        && h.TryGetProperty("quickXorHash", out var q))
                    {
                        hash = q.GetString();
                    }
                    var itemId = item.GetProperty("id").GetString()!;
                    // Size defaults to 0 when the property is missing.
                    result[rel2] = new TargetEntry(
                        rel2, isFolder,
                        item.TryGetProperty("size", out var s) ? s.GetInt64() : 0,
                        hash, itemId);
                    if (isFolder)
                    {
                        queue.Enqueue((itemId, rel2));
                    }
                }
                // nextLink is an absolute URL, so HttpClient uses it as it is instead of combining
                // it with BaseAddress.
                url = page.Value.TryGetProperty("@odata.nextLink", out var next)
                    ? next.GetString()!
                    : null;
            }
        }
        // Kleine Dateien ohne Hash nachladen.
        foreach (var entry in result.Values.Where(v => !v.IsFolder && v.QuickXor is null).ToList())
        {
            // This is one extra request per file that had no hash. The ToList snapshot above lets
            // result be reassigned while this loop runs.
            var detail = await GetJsonAsync(
                $"drives/{_driveId}/items/{entry.Id}?$select=id,size,file", ct)
                .ConfigureAwait(false);
            if (detail is null)
            {
                continue;
            }
            var d = detail.Value;
            if (d.TryGetProperty("file", out var f) && f.TryGetProperty("hashes", out var h)
                && h.TryGetProperty("quickXorHash", out var q))
            {
                // The record is copied with the hash filled in. Entries that still lack a hash
                // keep null.
                result[entry.RelativePath] = entry with { QuickXor = q.GetString() };
            }
        }
        return result;
    }

    /// <summary>Lädt eine Datei in eine lokale Datei (für die Gegenprobe).</summary>
    public async Task DownloadAsync(TargetEntry entry, string destination, CancellationToken ct)
    {
        // ResponseHeadersRead streams the body to disk instead of buffering the whole file in
        // memory.
        using var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, $"drives/{_driveId}/items/{entry.Id}/content"),
            ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // Any non-success status, including throttling left over after the retries, throws before
        // the destination file is created.
        response.EnsureSuccessStatusCode();
        // FileMode.Create overwrites any existing file at the destination.
        await using var fs = new FileStream(destination, FileMode.Create, FileAccess.Write);
        await response.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public void Dispose() => _http.Dispose();
}
