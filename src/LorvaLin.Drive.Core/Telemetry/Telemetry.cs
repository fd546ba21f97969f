/*
 * Holds the process-wide Meter and its instruments, global request, token and eviction counters,
 * and a per-letter DriveMeter registry with Session as the fallback. Request times each HTTP call
 * by API kind and classifies its status as throttled, server error or client error. MappingRefresh
 * groups the counters of refresh runs. MeteredProgress turns cumulative IProgress positions into
 * byte deltas on a DriveMeter and fills up to the total when a file completes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Threading;

namespace LorvaLin.Drive.Core.Telemetry;

/// <summary>
/// Zentrale Messgrößen des Windows-Treibers. Alle Zähler sind als Messgerät durch
/// <c>dotnet-counters monitor --counters LorvaLin.Drive</c> sichtbar; die Zeitmessung verwendet
/// <see cref="Stopwatch"/>.
/// </summary>
public static class Telemetry
{
    public const string MeterName = "LorvaLin.Drive";

    /// <summary>Schwelle, ab der ein Rückruf als langsam gilt (2 Sekunden).</summary>
    public static long SlowThresholdTicks = Stopwatch.Frequency * 2;

    /// <summary>
    /// The name is the same string as MeterName. The instruments below are created on this Meter
    /// during type initialization.
    /// </summary>
    public static readonly Meter Meter = new("LorvaLin.Drive", ProductInfo.Version);

    private static readonly ConcurrentDictionary<char, DriveMeter> Drives = new();

    /// <summary>Sammeleintrag für Vorgänge ohne Laufwerksbuchstaben.</summary>
    public static readonly DriveMeter Session = new('\0');

    private static readonly InstrumentAdvice<double> RequestAdvice = new() { HistogramBucketBoundaries = [.. new[] { 50.0, 100.0, 250.0, 500.0, 1000.0, 2500.0, 5000.0, 10000.0 }] };

    public static readonly Histogram<double> RequestDuration = Meter.CreateHistogram<double>(
        "lorvalin.request.duration", "ms", "Dauer einer Anfrage an Microsoft Graph bzw. SharePoint REST",
        advice: RequestAdvice);

    public static readonly Histogram<double> OpenWaitDuration = Meter.CreateHistogram<double>(
        "lorvalin.open.wait.duration", "ms", "Wartezeit eines Datei-Öffnens auf SharePoint",
        advice: RequestAdvice);

    public static readonly Histogram<double> ThroughputSample = Meter.CreateHistogram<double>(
        "lorvalin.throughput.sample", "MB/s", "Übertragungsgeschwindigkeit je Sekunde (Download und Upload zusammen)");

    public static long GraphRequests, GraphTicks;
    public static long RestRequests, RestTicks;
    public static long Throttled, RetryAfterMs, ServerErrors, ClientErrors;
    public static long TokenCount, TokenTicks;
    public static long Evictions;

    /// <summary>Laufwerksbezogenes Messgerät; unbekannte Kennungen oder fehlender Buchstabe fallen in den Sammeleintrag.</summary>
    public static DriveMeter Drive(string? letter)
    {
        if (!string.IsNullOrEmpty(letter))
        {
            // Only the first character counts, upper-cased, so "c:\" and "C" both map to drive C;
            // a digit or any other character falls back to Session.
            var l = char.ToUpperInvariant(letter[0]);
            if (l is >= 'A' and <= 'Z')
                return Drives.GetOrAdd(l, static l => new DriveMeter(l));
        }
        return Session;
    }

    /// <summary>
    /// A snapshot of the drives created so far; Session is not included.
    /// </summary>
    public static DriveMeter[] AllDrives => Drives.Values.ToArray();

    /// <summary>
    /// Example: with a frequency of 10 000 000 per second, 25 000 ticks give 2.5 ms.
    /// </summary>
    public static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    public static void Request(RequestKind kind, long startTimestamp, int? status, TimeSpan? retryAfter)
    {
        var ticks = Stopwatch.GetTimestamp() - startTimestamp;
        // A kind other than Graph or Rest gets no timing, only the status classification below.
        switch (kind)
        {
            case RequestKind.Graph:
                Interlocked.Increment(ref GraphRequests);
                Interlocked.Add(ref GraphTicks, ticks);
                RequestDuration.Record(Ms(ticks), new KeyValuePair<string, object?>("api", "graph"));
                break;
            case RequestKind.Rest:
                Interlocked.Increment(ref RestRequests);
                Interlocked.Add(ref RestTicks, ticks);
                RequestDuration.Record(Ms(ticks), new KeyValuePair<string, object?>("api", "rest"));
                break;
        }

        // && binds tighter than ||, so 429 is always counted as throttled, but 503 only when a
        // retry-after value is present; a 503 without one counts as a server error. A null status
        // counts nowhere.
        if (status == 429 || status == 503 && retryAfter is not null)
        {
            Interlocked.Increment(ref Throttled);
            // RetryAfterMs sums whole milliseconds, with any fraction dropped.
            if (retryAfter is not null)
                Interlocked.Add(ref RetryAfterMs, (long)retryAfter.Value.TotalMilliseconds);
        }
        else if (status is >= 500)
            Interlocked.Increment(ref ServerErrors);
        else if (status is >= 400)
            Interlocked.Increment(ref ClientErrors);
    }

    public static void Token(long startTimestamp)
    {
        Interlocked.Increment(ref TokenCount);
        Interlocked.Add(ref TokenTicks, Stopwatch.GetTimestamp() - startTimestamp);
    }

    public static void Evicted(int files) => Interlocked.Add(ref Evictions, files);

    /// <summary>
    /// Zähler der Aktualisierung der Zuordnungen: Anzahl, Fehlschläge, letzte Dauer sowie hinzugefügte,
    /// entfernte und markierte Einträge.
    /// </summary>
    public static class MappingRefresh
    {
        public static long Total, Failed;
        public static long LastDurationMs;
        public static long Added, Removed, Marked;
        public static long BlockedByBrake;

        public static void Completed(bool success, long ms, int added, int removed, int marked)
        {
            Interlocked.Increment(ref Total);
            if (!success) Interlocked.Increment(ref Failed);
            // Overwritten rather than summed, so it holds only the latest run.
            Interlocked.Exchange(ref LastDurationMs, ms);
            Interlocked.Add(ref Added, added);
            Interlocked.Add(ref Removed, removed);
            Interlocked.Add(ref Marked, marked);
        }

        public static void Blocked(int count) => Interlocked.Add(ref BlockedByBrake, count);
    }
}

/// <summary>Fortschrittsgeber, der gelesene bzw. hochgeladene Bytes und den Dateiabschluss zählt.</summary>
public sealed class MeteredProgress(DriveMeter meter, bool upload, IProgress<long>? inner) : IProgress<long>
{
    /// <summary>
    /// The last cumulative position reported; each delta is measured from it.
    /// </summary>
    private long _last;

    public void Report(long value)
    {
        var delta = value - _last;
        // A position lower than the previous one adds nothing but becomes the new base. Example:
        // reports of 100 and 300 followed by Complete(500) add 100, 200 and 200 bytes.
        if (delta > 0)
            Add(delta);
        _last = value;
        inner?.Report(value);
    }

    /// <summary>Verbucht den Dateiabschluss; noch nicht gemeldete Bytes bis zur Gesamtgröße werden nachgetragen.</summary>
    public void Complete(long totalBytes)
    {
        if (totalBytes > _last)
            Add(totalBytes - _last);
        // Max keeps _last from moving back when earlier reports went past totalBytes.
        _last = Math.Max(_last, totalBytes);
        if (upload)
            meter.UploadCompleted();
        else
            meter.DownloadCompleted();
    }

    private void Add(long bytes)
    {
        if (upload)
            meter.UploadBytes(bytes);
        else
            meter.DownloadBytes(bytes);
    }
}
