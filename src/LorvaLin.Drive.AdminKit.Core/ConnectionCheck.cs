using System.Diagnostics;

namespace LorvaLin.Drive.AdminKit;

/// Misst die Verbindung zu SharePoint Online aus der Sicht eines Clients: Antwortzeiten zum
/// Graph, zu SharePoint und zur Anmeldung, Durchsatz und die Rate kleiner Dateien sowie die
/// 429/503-Drosselung.
///
/// Der Test schreibt Dateien über das <see cref="IConnectionTarget" /> und räumt den Testordner
/// am Ende wieder ab. Die Werte sind Median mehrerer Runden, damit ein einzelner Ausreißer
/// nicht den ganzen Bericht prägt.
public sealed class ConnectionCheck
{
    private IConnectionTarget _target;

    public ConnectionCheck(IConnectionTarget target)
    {
        _target = target;
    }

    /// <summary>Fortschritt an die Anzeige.</summary>
    public Action<string> Progress { get; init; }

    /// <summary>
    /// <para>Führt die Messung mit <paramref name="rounds" /> Runden aus. Jede Runde misst
    /// fünfmal die Antwortzeit von Graph und SharePoint, einmal die Anmeldung, lädt eine große
    /// Datei hoch und wieder herunter und lädt <paramref name="smallFiles" /> kleine Dateien hoch.</para>
    /// <para>Die Rate kleiner Dateien ist die einzige nebenläufige Teilmessung; die Uhr misst
    /// die Wanddauer und nicht die Summe der Positionen.</para></summary>
    public async Task<ConnectionMetrics> MeasureAsync(int rounds, int smallFiles, int largeMB, CancellationToken ct)
    {
        // Runs over the whole measurement, including cleanup, and becomes DurationMinutes.
        var sw = Stopwatch.StartNew();
        var graph = new List<double>();
        var sp = new List<double>();
        var login = new List<double>();
        var up = new List<double>();
        var down = new List<double>();
        var small = new List<double>();
        string? frontDoor = null;

        // Filled with random bytes, which compress poorly, so the payload cannot shrink much on
        // the way.
        var large = new byte[largeMB * 1024 * 1024];
        Random.Shared.NextBytes(large);
        var tiny = new byte[8 * 1024];

        try
        {
            for (var r = 0; r < rounds; r++)
            {
                ct.ThrowIfCancellationRequested();
                Progress?.Invoke($"Runde {r + 1} von {rounds}: Antwortzeiten");
                for (var i = 0; i < 5; i++)
                {
                    var (g, fd) = await _target.PingGraphAsync(ct).ConfigureAwait(false);
                    graph.Add(g);
                    // Keeps the first non-null front door; later values never replace it.
                    frontDoor ??= fd;
                    sp.Add(await _target.PingSharePointAsync(ct).ConfigureAwait(false));
                }
                login.Add(await _target.PingLoginAsync(ct).ConfigureAwait(false));

                Progress?.Invoke($"Runde {r + 1} von {rounds}: Durchsatz ({largeMB} MB)");
                // One file per round. The download has to follow the upload because it reads back
                // the file just written.
                var name = $"gross-{r}.bin";
                // Divides the size by the returned value. If that value is seconds, 10 MB in 4
                // gives 2.5 MB/s.
                up.Add(largeMB / await _target.UploadAsync(name, large, ct).ConfigureAwait(false));
                down.Add(largeMB / await _target.DownloadAsync(name, ct).ConfigureAwait(false));

                Progress?.Invoke($"Runde {r + 1} von {rounds}: {smallFiles} kleine Dateien");
                // The clock covers the whole batch, with at most four uploads running at a time.
                var clock = Stopwatch.StartNew();
                await Parallel.ForEachAsync(Enumerable.Range(0, smallFiles),
                    new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
                    async (i, c) =>
                    {
                        await _target.UploadAsync($"klein-{r}-{i}.txt", tiny, c).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                // The floor prevents a division by zero. For example, 100 files in 20 s gives 5
                // files/s.
                small.Add(smallFiles / Math.Max(0.001, clock.Elapsed.TotalSeconds));
            }
        }
        finally
        {
            Progress?.Invoke("Testordner wird entfernt");
            try
            {
                // Runs even after cancellation or failure. CancellationToken.None keeps a
                // cancelled token from stopping the cleanup.
                await _target.CleanupAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException)
            {
                // Only these three exception types are reported and swallowed; any other type
                // propagates out of the finally block.
                Progress?.Invoke("Testordner konnte nicht entfernt werden: " + ex.Message);
            }
        }

        return new ConnectionMetrics
        {
            GraphLatencyMs = Median(graph),
            SharePointLatencyMs = Median(sp),
            LoginLatencyMs = Median(login),
            UploadMBps = Median(up),
            DownloadMBps = Median(down),
            SmallFilesPerSecond = Median(small),
            Throttled = _target.Throttled,
            DurationMinutes = sw.Elapsed.TotalMinutes,
            FrontDoor = frontDoor
        };
    }

    public static double Median(IReadOnlyCollection<double> values)
    {
        // With no samples the result is 0, so a metric that was never measured reads as 0 instead
        // of failing.
        if (values.Count == 0) { return 0; }
        var a = values.Order().ToArray();
        var mid = a.Length / 2;
        // An even count averages the two middle values: {1, 3, 5, 7} gives 4. An odd count takes
        // the middle value: {2, 9, 4} gives 4.
        return a.Length % 2 == 1 ? a[mid] : (a[mid - 1] + a[mid]) / 2;
    }
}
