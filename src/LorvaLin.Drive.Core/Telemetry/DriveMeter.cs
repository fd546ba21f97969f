/*
 * Accumulates per-drive counters and tick sums for transfers, waits, callbacks, delta runs, cache
 * lookups and conflicts. Every field is a public long that is updated only through Interlocked
 * calls, so several threads can report into the same meter without a lock. Instances come from
 * Telemetry.Drive, and MeteredProgress feeds the byte and completion methods. Only OpenWait also
 * writes to a shared histogram.
 */
using System.Diagnostics;
using System.Threading;

namespace LorvaLin.Drive.Core.Telemetry;

/// <summary>
/// Messgerät je Laufwerk (Zähler und Laufzeitsummen) im Anschluss an das <see cref="Telemetry"/>-Messnetz.
/// Vorgänge ohne Laufwerksbuchstaben landen im Sammeleintrag (<see cref="Telemetry.Session"/>).
/// </summary>
public sealed class DriveMeter(char letter)
{
    public char Letter { get; } = letter;

    /// <summary>
    /// These are public fields rather than properties because Interlocked needs a ref to the
    /// storage. The tick fields hold Stopwatch ticks, which Telemetry.Ms converts to milliseconds.
    /// </summary>
    public long FilesDownloaded, BytesDownloaded;
    public long FilesUploaded, BytesUploaded, UploadChunks;
    public long OpenWaitCount, OpenWaitTicks;
    public long ListWaitCount, ListWaitTicks;
    public long CallbackCount, CallbackTicks, SlowOps;
    public long DeltaCount, DeltaTicks, DeltaChanges;
    public long ReadCacheHits, ReadCacheLookups;
    public long DirCacheHits, DirCacheLookups;
    public long Conflicts, ConflictCopies;

    public long UploadFailures;

    /// <summary>
    /// Counts a finished file and its size in one call. MeteredProgress instead uses the split
    /// DownloadBytes and DownloadCompleted calls, adding bytes as they arrive and the file at the
    /// end.
    /// </summary>
    public void Downloaded(long bytes)
    {
        Interlocked.Increment(ref FilesDownloaded);
        Interlocked.Add(ref BytesDownloaded, bytes);
    }

    public void Uploaded(long bytes)
    {
        Interlocked.Increment(ref FilesUploaded);
        Interlocked.Add(ref BytesUploaded, bytes);
    }

    public void DownloadBytes(long bytes) => Interlocked.Add(ref BytesDownloaded, bytes);

    public void UploadBytes(long bytes) => Interlocked.Add(ref BytesUploaded, bytes);

    public void DownloadCompleted() => Interlocked.Increment(ref FilesDownloaded);

    public void UploadCompleted() => Interlocked.Increment(ref FilesUploaded);

    public void Chunk() => Interlocked.Increment(ref UploadChunks);

    public void ReadCacheLookup(bool hit)
    {
        Interlocked.Increment(ref ReadCacheLookups);
        if (hit)
            Interlocked.Increment(ref ReadCacheHits);
    }

    public void OpenWait(long startTimestamp)
    {
        // Elapsed ticks since a Stopwatch.GetTimestamp start value. The same value goes to the
        // counters and, in milliseconds, to the OpenWaitDuration histogram.
        var ticks = Stopwatch.GetTimestamp() - startTimestamp;
        Interlocked.Increment(ref OpenWaitCount);
        Interlocked.Add(ref OpenWaitTicks, ticks);
        Telemetry.OpenWaitDuration.Record(Telemetry.Ms(ticks));
    }

    /// <summary>Verzeichnisabruf; ein Startzeitpunkt von 0 bedeutet einen Treffer im Verzeichnispuffer.</summary>
    public void DirectoryListing(long startTimestamp)
    {
        // Every call counts as a lookup, and a hit returns before the wait counters are touched,
        // so ListWaitCount equals lookups minus hits.
        Interlocked.Increment(ref DirCacheLookups);
        if (startTimestamp == 0)
        {
            Interlocked.Increment(ref DirCacheHits);
            return;
        }
        Interlocked.Increment(ref ListWaitCount);
        Interlocked.Add(ref ListWaitTicks, Stopwatch.GetTimestamp() - startTimestamp);
    }

    public void Callback(long startTimestamp) => CallbackDone(Stopwatch.GetTimestamp() - startTimestamp);

    public void CallbackDone(long ticks)
    {
        Interlocked.Increment(ref CallbackCount);
        Interlocked.Add(ref CallbackTicks, ticks);
        // The comparison is strictly greater, so a callback lasting exactly SlowThresholdTicks is
        // not counted as slow.
        if (ticks > Telemetry.SlowThresholdTicks)
            Interlocked.Increment(ref SlowOps);
    }

    public void Delta(long startTimestamp, int changes)
    {
        Interlocked.Increment(ref DeltaCount);
        Interlocked.Add(ref DeltaTicks, Stopwatch.GetTimestamp() - startTimestamp);
        Interlocked.Add(ref DeltaChanges, changes);
    }

    public void Conflict(bool copy)
    {
        Interlocked.Increment(ref Conflicts);
        if (copy)
            Interlocked.Increment(ref ConflictCopies);
    }

    public void UploadFailure() => Interlocked.Increment(ref UploadFailures);
}
