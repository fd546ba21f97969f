using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Misst über Microsoft Graph gegen die Standardbibliothek einer Website: Testdateien liegen in
/// einem eigenen Ordner, den <see cref="CleanupAsync" /> wieder entfernt.
/// </summary>
public sealed class GraphConnectionTarget : IConnectionTarget, IDisposable
{
    private const string GraphResource = "https://graph.microsoft.com";
    private const string Graph = GraphResource + "/v1.0/";
    private const int SimpleUploadLimit = 4 * 1024 * 1024;
    private const int ChunkSize = 32 * 320 * 1024;

    private readonly AdminAuth _auth;
    private readonly Uri _site;
    private readonly string _tenantId;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string _folder = "_LorvaLin-Verbindungstest-" + Guid.NewGuid().ToString("N")[..8];
    private string? _driveId;
    private int _throttled;

    public GraphConnectionTarget(AdminAuth auth, Uri site, string tenantId)
    {
        _auth = auth;
        _site = site;
        _tenantId = tenantId;
    }

    public int Throttled => _throttled;

    private string SharePointRoot => _site.GetLeftPart(UriPartial.Authority);

    public async Task<(double Ms, string? FrontDoor)> PingGraphAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Graph + "organization?$select=id"), GraphResource, ct).ConfigureAwait(false);
        var ms = sw.Elapsed.TotalMilliseconds;
        response.EnsureSuccessStatusCode();
        return (ms, FrontDoor(response));
    }

    public async Task<double> PingSharePointAsync(CancellationToken ct)
    {
        var url = SharePointRoot + SitePath() + "/_api/web?$select=Title";
        var sw = Stopwatch.StartNew();
        using var response = await SendAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.ParseAdd("application/json;odata=nometadata");
            return request;
        }, SharePointRoot, ct).ConfigureAwait(false);
        var ms = sw.Elapsed.TotalMilliseconds;
        response.EnsureSuccessStatusCode();
        return ms;
    }

    public async Task<double> PingLoginAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        using var response = await _http.GetAsync(
            $"https://login.microsoftonline.com/{Uri.EscapeDataString(_tenantId)}/v2.0/.well-known/openid-configuration", ct).ConfigureAwait(false);
        var ms = sw.Elapsed.TotalMilliseconds;
        response.EnsureSuccessStatusCode();
        return ms;
    }

    public async Task<double> UploadAsync(string name, byte[] content, CancellationToken ct)
    {
        var item = await ItemAsync(name, ct).ConfigureAwait(false);
        var sw = Stopwatch.StartNew();
        if (content.Length <= SimpleUploadLimit)
        {
            using var put = await SendAsync(() => new HttpRequestMessage(HttpMethod.Put, item + ":/content")
                { Content = new ByteArrayContent(content) }, GraphResource, ct).ConfigureAwait(false);
            put.EnsureSuccessStatusCode();
            return sw.Elapsed.TotalSeconds;
        }

        string uploadUrl;
        using (var session = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, item + ":/createUploadSession")
                   { Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json") }, GraphResource, ct).ConfigureAwait(false))
        {
            session.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await session.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            uploadUrl = doc.RootElement.GetProperty("uploadUrl").GetString()!;
        }
        for (var offset = 0; offset < content.Length; offset += ChunkSize)
        {
            var length = Math.Min(ChunkSize, content.Length - offset);
            var start = offset;
            // Die Sitzungsadresse ist vorab berechtigt: ohne Token senden.
            using var chunk = await SendAsync(() =>
            {
                var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = new ByteArrayContent(content, start, length) };
                request.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, start + length - 1, content.Length);
                return request;
            }, null, ct).ConfigureAwait(false);
            chunk.EnsureSuccessStatusCode();
        }
        return sw.Elapsed.TotalSeconds;
    }

    public async Task<double> DownloadAsync(string name, CancellationToken ct)
    {
        var item = await ItemAsync(name, ct).ConfigureAwait(false);
        var sw = Stopwatch.StartNew();
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, item + ":/content"), GraphResource, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return sw.Elapsed.TotalSeconds;
    }

    public async Task CleanupAsync(CancellationToken ct)
    {
        if (_driveId is null) { return; }
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Delete,
            $"{Graph}drives/{_driveId}/root:/{Uri.EscapeDataString(_folder)}"), GraphResource, ct).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.NotFound) { response.EnsureSuccessStatusCode(); }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>/sites/&lt;Name&gt; bzw. /teams/&lt;Name&gt; der Adresse, sonst die Stammwebsite.</summary>
    private string SitePath()
    {
        var parts = _site.AbsolutePath.Trim('/').Split('/');
        return parts.Length >= 2 && parts[0] is "sites" or "teams" ? "/" + parts[0] + "/" + parts[1] : "";
    }

    private async Task<string> ItemAsync(string name, CancellationToken ct)
    {
        if (_driveId is null)
        {
            var path = SitePath();
            var siteUrl = $"{Graph}sites/{_site.Host}" + (path.Length == 0 ? "" : ":" + path) + "?$select=id";
            using var site = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, siteUrl), GraphResource, ct).ConfigureAwait(false);
            site.EnsureSuccessStatusCode();
            using var siteDoc = JsonDocument.Parse(await site.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var siteId = siteDoc.RootElement.GetProperty("id").GetString();
            using var drive = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, $"{Graph}sites/{siteId}/drive?$select=id"), GraphResource, ct).ConfigureAwait(false);
            drive.EnsureSuccessStatusCode();
            using var driveDoc = JsonDocument.Parse(await drive.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            _driveId = driveDoc.RootElement.GetProperty("id").GetString();
        }
        return $"{Graph}drives/{_driveId}/root:/{Uri.EscapeDataString(_folder)}/{Uri.EscapeDataString(name)}";
    }

    /// <summary>Anfrage mit Wiederholung bei Drosselung; <paramref name="resource" /> null = ohne Token.</summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> create, string? resource, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            using var request = create();
            if (resource is not null)
            {
                var token = await _auth.TokenAsync(resource, ct).ConfigureAwait(false);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
            }
            var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
            {
                Interlocked.Increment(ref _throttled);
                if (attempt < 5)
                {
                    var wait = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2 << attempt);
                    response.Dispose();
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                    continue;
                }
            }
            return response;
        }
    }

    /// <summary>Rechenzentrum aus der Diagnosekopfzeile von Graph.</summary>
    private static string? FrontDoor(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("x-ms-ags-diagnostic", out var values)) { return null; }
        try
        {
            using var doc = JsonDocument.Parse(values.First());
            return doc.RootElement.TryGetProperty("ServerInfo", out var info)
                ? (info.TryGetProperty("ADSiteName", out var site) ? site.GetString() : null)
                  ?? (info.TryGetProperty("DataCenter", out var dc) ? dc.GetString() : null)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
