/*
 * Downloads a remote file into a stream, either whole with resume or as one fixed byte span.
 * DownloadAsync loops: on each attempt it resolves the source again, restarts from zero when the
 * version changes, requests the missing tail with a Range header, and appends chunks while
 * reporting progress. Read failures, write failures and short streams fall back to another pass
 * from the current destination length. DownloadRangeAsync fetches one span, writes it at absolute
 * offsets and retries from where it stopped. Both pace every chunk through the optional
 * BandwidthLimiter and compare versions with SameVersion.
 */
using System.Net;
using System.Net.Http.Headers;

namespace ELNERIA.Transfer;

/// <summary>Aufgelöste Download-Quelle (URL, ETag und Größe).</summary>
public sealed record DownloadSource(Uri Url, string? ETag, long? Size);

public sealed class VersionChangedException : Exception
{
    public VersionChangedException(string message) : base(message) { }
}

/// <summary>
/// Download mit HTTP Range-Resume und ETag-Validierung. Bei ETag-Wechsel zwischen
/// Resume-Versuchen wird von vorn heruntergeladen.
/// </summary>
public sealed class GraphDownloader
{
    private readonly HttpClient _download;
    private readonly BandwidthLimiter? _limiter;
    private readonly int _maxResumes;
    /// <summary>
    /// Builds the exception to throw for an unexpected response, given the response and a context
    /// text such as "download offset=1024".
    /// </summary>
    private readonly Func<HttpResponseMessage, string, CancellationToken, Task<Exception>> _error;
    private long _resumes;
    /// <summary>
    /// Counts the retries taken by DownloadRangeAsync; it is read with Interlocked so the 64-bit
    /// value is never torn.
    /// </summary>
    public long Resumes => Interlocked.Read(ref _resumes);

    public GraphDownloader(HttpClient download, BandwidthLimiter? limiter = null, int maxResumes = 5,
        Func<HttpResponseMessage, string, CancellationToken, Task<Exception>>? errorFactory = null)
    {
        _download = download;
        _limiter = limiter;
        _maxResumes = maxResumes;
        _error = errorFactory ?? GraphUploader.DefaultErrorAsync;
    }

    /// <summary>Lädt mit Resume; gibt das ETag der geladenen Datei zurück.</summary>
    public async Task<string> DownloadAsync(Func<CancellationToken, Task<DownloadSource>> resolve,
        Stream destination, IProgress<long>? progress, CancellationToken ct)
    {
        long position = destination.Length;
        // One counter is shared by every retry cause in this call, so at most _maxResumes retries
        // happen in total before a failure propagates.
        int attempt = 0;
        // The value -1 forces a report after the first written chunk.
        long lastReported = -1;
        string? lastEtag = null;
        for (;;)
        {
            // The destination's current length is the resume point, so bytes already present are
            // kept and only the rest is requested.
            position = destination.Length;
            // Primärlink je Versuch frisch auflösen — pre-authentifizierte URLs
            // laufen nach ~60 min ab.
            var source = await resolve(ct).ConfigureAwait(false);
            // A version change since the previous attempt discards the partial data; on the first
            // pass lastEtag is null, so an existing partial file is checked only against the
            // response ETag further down.
            if (position > 0 && lastEtag != null && source.ETag != null && !SameVersion(source.ETag, lastEtag))
            {
                destination.SetLength(0);
                position = 0;
            }
            lastEtag = source.ETag;

            // Die restlichen Bytes als Spannanfrage statt Wiederholung des ganzen Downloads.
            var req = new HttpRequestMessage(HttpMethod.Get, source.Url);
            // This is an open-ended range: position 1000 sends bytes=1000-.
            if (position > 0) req.Headers.Range = new RangeHeaderValue(position, null);

            using var resp = await _download.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A 416 response means nothing lies beyond position; this is taken as a finished file,
            // and the resolved ETag is returned.
            if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // Datei ist vollständig — Fortschritt am tatsächlichen Stand melden.
                progress?.Report(destination.Length);
                return source.ETag ?? "";
            }

            // Rejects 302, 100 and any 4xx or 5xx status; when resuming, anything but 206 is
            // rejected too, because a full 200 body cannot be appended to the partial data.
            if (resp.StatusCode == HttpStatusCode.Redirect || resp.StatusCode == HttpStatusCode.Continue ||
                (int)resp.StatusCode >= 400 || (position > 0 && resp.StatusCode != HttpStatusCode.PartialContent))
                throw await _error(resp, $"download offset={position}", ct).ConfigureAwait(false);

            // Falls back to the resolved ETag when the response has none, so a missing header
            // never counts as a version change.
            var respEtag = resp.Headers.ETag?.Tag ?? source.ETag;
            // A version mismatch found before any byte is read counts as a retry; RefreshAsync
            // resolves again, and the loop top then re-reads the destination length.
            if (position > 0 && !SameVersion(respEtag, source.ETag))
            {
                // ETag vor dem Lesen vergleichen.
                if (attempt++ >= _maxResumes)
                    throw new InvalidOperationException("Die Datei ändert sich wiederholt während des Downloads.");
                (source, position) = await RefreshAsync(resolve, source, destination, position, ct).ConfigureAwait(false);
                continue;
            }

            // The server must resume exactly at position; a missing Content-Range reads as 0 and
            // fails this check.
            if (position > 0 && (resp.Content.Headers.ContentRange?.From ?? 0) != position)
                throw new InvalidOperationException("Ungültige Content-Range-Antwort.");

            using var http = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // Data moves in chunks of up to 64 KiB, which is also the unit handed to the limiter.
            var buffer = new byte[64 * 1024];
            for (;;)
            {
                int read;
                try
                {
                    read = await http.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                }
                catch (Exception e) when (e is IOException or HttpRequestException && attempt++ < _maxResumes)
                {
                    // Breaking returns to the outer loop, which resolves again and resumes at the
                    // destination length; once retries are used up, the filter is false and the
                    // exception propagates.
                    break; // erneuter Versuch ab der aktuellen Dateilänge
                }
                if (read == 0)
                {
                    // The stream ended short of a known size: with Size 10000 and 6000 bytes
                    // written, another pass follows. Without a size, the end of the stream means
                    // the download is done.
                    if (source.Size is long size && destination.Length < size)
                    {
                        if (attempt++ >= _maxResumes)
                            throw new IOException("Der Download bleibt wiederholt unvollständig.");
                        break; // unvollständig — weiterer Versuch
                    }
                    return respEtag ?? "";
                }
                // Throttling happens before each write, so the limiter paces the download one
                // chunk at a time.
                if (_limiter is not null) await _limiter.WaitAsync(read, ct).ConfigureAwait(false);
                try
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
                catch (Exception e) when (e is IOException or HttpRequestException && attempt++ < _maxResumes)
                {
                    break;
                }
                if (progress != null)
                {
                    var len = destination.Length;
                    // Reports at most once per 8 MiB after the first chunk: the first report comes
                    // at 65536 bytes, and the next once the length reaches 8454144.
                    if (lastReported < 0 || len - lastReported >= 8 * 1024 * 1024)
                    {
                        progress.Report(len);
                        lastReported = len;
                    }
                }
            }
        }
    }

    /// <summary>Lädt eine Bytespanne einer bekannten Datei herunter.</summary>
    public async Task<long> DownloadRangeAsync(DownloadSource source, long offset, long length,
        Stream destination, CancellationToken ct)
    {
        // The end is exclusive; a length of 0 skips the loop and returns 0.
        var end = offset + length;
        long pos = offset;
        while (pos < end)
        {
            Exception? last = null;
            // Allows up to _maxResumes + 1 tries, each resuming at pos and keeping the bytes
            // already written.
            for (int attempt = 0; attempt <= _maxResumes; attempt++)
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, source.Url);
                    // The Range header is inclusive: offset 100 with length 50 requests
                    // bytes=100-149.
                    req.Headers.Range = new RangeHeaderValue(pos, end - 1);
                    using var resp = await _download
                        .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    // Only 206 is accepted, because a 200 full body would not match the requested
                    // span.
                    if (resp.StatusCode != HttpStatusCode.PartialContent)
                        throw await _error(resp, $"download range offset={pos}", ct).ConfigureAwait(false);
                    // Versionsänderung vor dem Lesen erkennen: ein Vergleich nach dem
                    // Lesen findet bei einem abgebrochenen Lesen nicht statt.
                    var respEtag = resp.Headers.ETag?.Tag ?? source.ETag;
                    // The retry filter below does not match VersionChangedException, so a version
                    // change ends the call at once.
                    if (source.ETag != null && !SameVersion(respEtag, source.ETag))
                        throw new VersionChangedException("Die Datei wurde währenddessen verändert.");
                    var cr = resp.Content.Headers.ContentRange;
                    // The server must return exactly the requested span; otherwise the resulting
                    // InvalidOperationException is retried like a transport error.
                    if (cr == null || !cr.HasRange || cr.From != pos || cr.To != end - 1)
                        throw new InvalidOperationException("Ungültige Content-Range-Antwort.");
                    using var http = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    var buffer = new byte[64 * 1024];
                    long leftover = end - pos;
                    for (;;)
                    {
                        int read;
                        try
                        {
                            read = await http.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                        }
                        catch (Exception e) when (e is IOException or HttpRequestException && attempt < _maxResumes)
                        {
                            break; // erneut ab der aktuellen Stelle
                        }
                        if (read == 0) break;
                        // Clamps the count to the bytes still owed, so nothing past end is written
                        // even if the server sends more.
                        read = (int)Math.Min(read, leftover);
                        if (_limiter is not null) await _limiter.WaitAsync(read, ct).ConfigureAwait(false);
                        try
                        {
                            // Writes at the absolute position, so the stream must be seekable and
                            // its current position does not matter.
                            destination.Seek(pos, SeekOrigin.Begin);
                            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        }
                        catch (Exception e) when (e is IOException or HttpRequestException && attempt < _maxResumes)
                        {
                            break;
                        }
                        pos += read;
                        leftover -= read;
                    }
                    // A short stream or a broken read or write leaves leftover above 0; the
                    // IOException thrown here is caught below, and the next try requests from the
                    // advanced pos.
                    if (leftover > 0)
                        throw new IOException("Unvollständige Bytespanne.");
                    last = null;
                    break;
                }
                catch (Exception e) when (e is IOException or HttpRequestException
                    or InvalidOperationException && attempt < _maxResumes)
                {
                    last = e;
                    // Each caught failure is counted in Resumes.
                    Interlocked.Increment(ref _resumes);
                }
            }
            if (last != null) throw last;
        }
        return pos - offset;
    }

    /// <summary>ETag-Vergleich ohne Weak-Präfix, Anführungszeichen und geschweifte Klammern, ohne Groß-/Kleinschreibung.</summary>
    public static bool SameVersion(string? a, string? b)
    {
        // Strips whitespace, leading W and slash characters, quotes and braces: W/"{ABC},1" and
        // "{abc},1" both become abc,1 and match ignoring case. A null tag equals an empty tag.
        static string Norm(string t) => t.Trim().TrimStart('W', '/').Trim('"').Replace("{", "").Replace("}", "");
        return string.Equals(Norm(a ?? ""), Norm(b ?? ""), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Löst die Quelle neu auf; bei geänderter Version wird das Ziel geleert und von vorn begonnen.</summary>
    private static async Task<(DownloadSource, long)> RefreshAsync(Func<CancellationToken, Task<DownloadSource>> resolve,
        DownloadSource old, Stream destination, long position, CancellationToken ct)
    {
        var src = await resolve(ct).ConfigureAwait(false);
        // Uses an exact ordinal comparison, unlike SameVersion, so any textual difference in the
        // tag, even in quoting or case, clears the destination and restarts at 0.
        if (string.Equals(src.ETag, old.ETag, StringComparison.Ordinal)) return (src, position);
        destination.SetLength(0);
        return (src, 0);
    }
}
