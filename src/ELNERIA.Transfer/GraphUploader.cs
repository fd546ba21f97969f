using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ELNERIA.Transfer;

/// <summary>
/// Upload über eine Graph-Upload-Session: Blöcke mit Content-Range, Wiederaufnahme ab der
/// gespeicherten Session-URL. Dateien bis zur Schwelle klein/groß gehen in einer einzigen Anfrage.
/// </summary>
public sealed class GraphUploader
{
    private readonly HttpClient _api;
    private readonly HttpClient _upload;
    private readonly TransferOptions _options;
    private readonly BandwidthLimiter? _limiter;
    private readonly TransferMetrics? _metrics;
    private readonly Func<HttpResponseMessage, string, CancellationToken, Task<Exception>> _error;

    /// <summary>Vor jedem Block; der Rückgabewert geht an <see cref="ChunkFinished"/>.</summary>
    public Func<object?>? ChunkStarting { get; set; }
    /// <summary>Nach jedem Block, mit dem Zustand aus <see cref="ChunkStarting"/> und dem Erfolg.</summary>
    public Action<object?, bool>? ChunkFinished { get; set; }

    /// <param name="api">Graph-Client (Basisadresse v1.0, angemeldet).</param>
    /// <param name="upload">Client für die vorab authentifizierten Session-URLs.</param>
    public GraphUploader(HttpClient api, HttpClient upload, TransferOptions options, BandwidthLimiter? limiter = null,
        TransferMetrics? metrics = null, Func<HttpResponseMessage, string, CancellationToken, Task<Exception>>? errorFactory = null)
    {
        _api = api;
        _upload = upload;
        _options = options.Validate(out _);
        _limiter = limiter;
        _metrics = metrics;
        _error = errorFactory ?? DefaultErrorAsync;
    }

    /// <summary>Lädt <paramref name="length"/> Bytes hoch; gibt das entstandene Element (Graph-JSON) zurück.</summary>
    public async Task<JsonElement> UploadAsync(UploadTarget target, Stream content, long length, IResumeStore store,
        IProgress<long>? progress, CancellationToken ct)
    {
        if (store.AbortRequested) throw new UploadAbortedException();
        if (_options.IsSmall(length))
            return await UploadSmallAsync(target, content, length, progress, ct).ConfigureAwait(false);

        long offset = 0;
        string? url = store.SessionUrl;
        if (url is not null && await NextExpectedAsync(url, ct).ConfigureAwait(false) is long next)
        {
            offset = next;
            _metrics?.Resumed();
        }
        else
        {
            url = await CreateSessionAsync(target, ct).ConfigureAwait(false);
            store.Save(url);
            _metrics?.SessionCreated();
        }

        var buffer = new byte[(int)Math.Min(_options.ChunkSize, length)];
        for (;;)
        {
            if (store.AbortRequested)
            {
                await CancelAsync(url).ConfigureAwait(false);
                throw new UploadAbortedException();
            }
            int count = (int)Math.Min(buffer.Length, length - offset);
            content.Seek(offset, SeekOrigin.Begin);
            await content.ReadExactlyAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
            if (_limiter is not null) await _limiter.WaitAsync(count, ct).ConfigureAwait(false);

            using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(buffer, 0, count) };
            req.Content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + count - 1, length);
            using var resp = await SendChunkAsync(_upload, req, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.NotFound) throw new UploadSessionExpiredException();
            if (!resp.IsSuccessStatusCode)
                throw await _error(resp, $"upload offset={offset}", ct).ConfigureAwait(false);

            var body = await ReadJsonAsync(resp, ct).ConfigureAwait(false);
            if (resp.StatusCode != HttpStatusCode.Accepted)
            {
                progress?.Report(length);
                return body;   // 200/201: das fertige Element
            }
            offset = NextExpected(body) ?? offset + count;
            store.Confirmed(offset);
            progress?.Report(offset);
        }
    }

    /// <summary>Verwirft eine Upload-Session; null bei Erfolg, sonst der Fehlertext.</summary>
    public async Task<string?> CancelAsync(string uploadUrl)
    {
        try
        {
            using var resp = await _upload.DeleteAsync(uploadUrl).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotFound) return null;
            return (await _error(resp, "upload cancel", CancellationToken.None).ConfigureAwait(false)).Message;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return e.Message;
        }
    }

    /// <summary>Fehlerabbildung ohne Fabrik: Statuscode und Antworttext als <see cref="TransferHttpException"/>.</summary>
    public static async Task<Exception> DefaultErrorAsync(HttpResponseMessage response, string what, CancellationToken ct)
    {
        string body = "";
        try { body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or IOException) { /* nur der Status */ }
        int status = (int)response.StatusCode;
        return new TransferHttpException(status, $"Übertragung fehlgeschlagen ({what}): HTTP {status} {response.ReasonPhrase} {body}".TrimEnd());
    }

    private async Task<JsonElement> UploadSmallAsync(UploadTarget target, Stream content, long length,
        IProgress<long>? progress, CancellationToken ct)
    {
        var path = target.ItemId is not null
            ? $"drives/{target.DriveId}/items/{target.ItemId}/content"
            : $"drives/{target.DriveId}/items/{target.ParentId}:/{Uri.EscapeDataString(target.Name)}:/content?@microsoft.graph.conflictBehavior=fail";
        var bytes = new byte[length];
        await content.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
        if (_limiter is not null) await _limiter.WaitAsync(length, ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Put, path) { Content = new ByteArrayContent(bytes) };
        if (target.IfMatch is not null) req.Headers.TryAddWithoutValidation("If-Match", target.IfMatch);
        using var resp = await SendChunkAsync(_api, req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw await _error(resp, "upload", ct).ConfigureAwait(false);
        progress?.Report(length);
        return await ReadJsonAsync(resp, ct).ConfigureAwait(false);
    }

    private async Task<string> CreateSessionAsync(UploadTarget target, CancellationToken ct)
    {
        var path = target.ItemId is not null
            ? $"drives/{target.DriveId}/items/{target.ItemId}/createUploadSession"
            : $"drives/{target.DriveId}/items/{target.ParentId}:/{Uri.EscapeDataString(target.Name)}:/createUploadSession";
        var body = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["item"] = new Dictionary<string, string>
            {
                ["@microsoft.graph.conflictBehavior"] = target.ItemId is not null ? "replace" : "fail",
            },
        });
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        if (target.IfMatch is not null) req.Headers.TryAddWithoutValidation("If-Match", target.IfMatch);
        using var resp = await _api.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw await _error(resp, "upload session", ct).ConfigureAwait(false);
        var session = await ReadJsonAsync(resp, ct).ConfigureAwait(false);
        return session.GetProperty("uploadUrl").GetString()!;
    }

    /// <summary>Stand einer gespeicherten Session; null, wenn sie nicht mehr besteht.</summary>
    private async Task<long?> NextExpectedAsync(string url, CancellationToken ct)
    {
        using var resp = await _upload.GetAsync(url, ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;   // verfallen: neue Session
        if (!resp.IsSuccessStatusCode) throw await _error(resp, "upload status", ct).ConfigureAwait(false);
        return NextExpected(await ReadJsonAsync(resp, ct).ConfigureAwait(false));
    }

    /// <summary>Beginn des ersten Eintrags aus nextExpectedRanges („12345-“ oder „12345-67890“).</summary>
    private static long? NextExpected(JsonElement body)
    {
        if (!body.TryGetProperty("nextExpectedRanges", out var ranges) || ranges.GetArrayLength() == 0) return null;
        var first = ranges[0].GetString() ?? "";
        return long.TryParse(first.Split('-')[0], out var start) ? start : null;
    }

    private async Task<HttpResponseMessage> SendChunkAsync(HttpClient client, HttpRequestMessage req, CancellationToken ct)
    {
        var state = ChunkStarting?.Invoke();
        var ok = false;
        try
        {
            var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
            ok = resp.IsSuccessStatusCode;
            return resp;
        }
        finally { ChunkFinished?.Invoke(state, ok); }
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        return doc.RootElement.Clone();
    }
}
