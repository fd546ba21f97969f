/*
 * Collects one sample per minute on a background loop, plus one at start and one at disposal. Each
 * sample drains the run's window of finished operations and turns it into operations and errors
 * per minute and per-type mean and 95th percentile durations. It also reads the agent process's
 * memory, handles, threads and CPU share and the agent's _Total performance counters. It then
 * appends the sample to Samples and a row to the CSV. Start begins the loop; Dispose stops it and
 * takes the final sample.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace LorvaLin.Drive.Stresstest;

/// <summary>
/// Minutenweise Messreihe. Für jeden Vorgangstyp werden mittlere Dauer und 95. Perzentil der Vorgänge seit dem
/// letzten Messwert erfasst, dazu Vorgänge und Fehler pro Minute. Hinzu kommen die _Total-Zähler der
/// Leistungsindikator-Kategorie des Agenten sowie Speicher-, Handle-, Thread- und Prozessorwerte des
/// Agentenprozesses. Samples bleiben in <see cref="Samples"/> und werden zusätzlich nach „metriken.csv" geschrieben.
/// </summary>
internal sealed class Metrics : IDisposable
{
    public const string Category = "LorvaLin.Drive";

    /// <summary>
    /// One fixed enum order serves both the header columns and each row, so the per-type column
    /// pairs line up.
    /// </summary>
    private static readonly OpType[] Types = Enum.GetValues<OpType>();
    private readonly RunContext _run;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Caches one counter per name; a null value marks the counter as unavailable, so it is not
    /// opened again.
    /// </summary>
    private readonly Dictionary<string, PerformanceCounter?> _counters = new();
    private readonly StreamWriter _csv;
    private Task? _loop;
    /// <summary>
    /// CPU time and UTC time of the previous sample, needed to turn the cumulative
    /// TotalProcessorTime into a percentage.
    /// </summary>
    private TimeSpan _lastCpu;
    private DateTime _lastCpuAt;

    public List<MetricSample> Samples { get; } = new();

    public Metrics(RunContext run)
    {
        _run = run;
        // Overwrites any existing file and writes a UTF-8 byte order mark; the header is flushed
        // at once so the file can be read while the run continues.
        _csv = new StreamWriter(Path.Combine(run.ReportDir, "metriken.csv"), false, new UTF8Encoding(true));
        var sb = new StringBuilder("Zeit;Vorgaenge_min;Fehler_min;Agent_PrivateMB;Agent_Handles;Agent_Threads;Agent_CPU_Prozent;Backlog_Eintraege;Backlog_MB;Uploads_gesamt;Gedrosselt_s;Konfliktkopien");
        foreach (var t in Types) sb.Append(';').Append(t).Append("_mittel_ms;").Append(t).Append("_p95_ms");
        _csv.WriteLine(sb);
        _csv.Flush();
    }

    /// <summary>True, wenn das PerformanceCounter-Objekt des Agenten lesbar ist (sonst leere Zählerfelder).</summary>
    [SuppressMessage("Performance", "CA1416", Justification = "Windows-Werkzeug; Guard prüft Existenz der Kategorie")]
    public static bool CountersAvailable()
    {
        try { return PerformanceCounterCategory.Exists(Category); }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { return false; }
    }

    /// <summary>Einzelner _Total-Zählerwert ohne dauerhaft geöffnetes Objekt.</summary>
    [SuppressMessage("Performance", "CA1416", Justification = "Windows-Werkzeug; Aufrufer prüft CountersAvailable()")]
    public static double? ReadTotal(string counter)
    {
        try
        {
            using var c = new PerformanceCounter(Category, counter, "_Total", readOnly: true);
            return c.NextValue();
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or FormatException)
        { return null; }
    }

    [SuppressMessage("Performance", "CA1416", Justification = "Windows-Werkzeug; Guard prüft CountersAvailable()")]
    private double? Read(string counter)
    {
        try
        {
            if (!_counters.TryGetValue(counter, out var c))
            {
                // When the category is missing, null is cached and the field stays empty in every
                // later sample. The extra NextValue primes the counter, because a rate counter
                // returns 0 on its first read.
                c = CountersAvailable() ? new PerformanceCounter(Category, counter, "_Total", readOnly: true) : null;
                _counters[counter] = c;
                c?.NextValue();
            }

            return c?.NextValue();
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or FormatException)
        {
            _counters[counter] = null; // Rechte fehlen auf einem Messsystem: nicht wiederholt versuchen, Feld bleibt leer
            return null;
        }
    }

    public static Process? FindAgent()
    {
        var session = Process.GetCurrentProcess().SessionId;
        // Only an agent process in the tool's own session is considered; with several matches, the
        // first one returned is used.
        return Process.GetProcessesByName("LorvaLin.Drive.Agent").FirstOrDefault(p => p.SessionId == session);
    }

    public void Start() => _loop = Task.Run(() => LoopAsync(_cts.Token));

    private async Task LoopAsync(CancellationToken ct)
    {
        // Takes a baseline sample immediately, so the first tick after 60 s already has CPU and
        // time references.
        Sample();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(60));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false)) Sample();
        }
        catch (OperationCanceledException)
        {
            // Lauf beendet
        }
    }

    public void Sample()
    {
        var now = DateTime.UtcNow;
        // Dequeuing empties the run's window, so operations counted here are not counted again in
        // the next sample.
        var window = new List<(DateTime Ende, OpType Typ, long Ms, bool Ok, bool Expected)>();
        while (_run.Window.TryDequeue(out var e)) window.Add(e);

        double speicher = 0, cpu = 0;
        int handles = 0, threads = 0;
        try
        {
            using var p = FindAgent();
            if (p != null)
            {
                p.Refresh();
                speicher = p.PrivateMemorySize64 / 1048576.0;
                handles = p.HandleCount;
                threads = p.Threads.Count;
                var gesamt = p.TotalProcessorTime;
                // The first sample has no reference and reports 0 %. Otherwise CPU milliseconds
                // since the last sample are divided by elapsed wall milliseconds and by the core
                // count: 12,000 ms over 60,000 ms on 4 cores gives 5 %.
                if (_lastCpuAt != default)
                    cpu = (gesamt - _lastCpu).TotalMilliseconds / Math.Max(1, (now - _lastCpuAt).TotalMilliseconds) / Environment.ProcessorCount * 100;
                _lastCpu = gesamt;
                _lastCpuAt = now;
            }
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Agent gerade weg
        }

        // Minutes since the previous sample, used as divisor for the per-minute rates. It is 1 for
        // the first sample and at least one second, so a quick final sample from Dispose does not
        // divide by almost zero. Example: 30 operations in 0.5 minutes give 60 per minute.
        var tage = Samples.Count == 0 ? 1.0 : Math.Max(1.0 / 60, (now - Samples[^1].Zeit).TotalMinutes);
        var mittel = new Dictionary<OpType, (double Avg, double P95)>();
        foreach (var g in window.GroupBy(w => w.Typ))
        {
            var dauer = g.Select(w => (double)w.Ms).Order().ToList();
            // Nearest-rank 95th percentile on the sorted durations: 20 values give index ceil(19)
            // - 1 = 18, and a single value gives index 0; Math.Min caps the index at the last
            // element.
            mittel[g.Key] = (dauer.Average(), dauer[(int)Math.Min(dauer.Count - 1, Math.Ceiling(dauer.Count * 0.95) - 1)]);
        }

        var sample = new MetricSample(now,
            window.Count / tage,
            window.Count(w => !w.Ok) / tage,
            speicher,
            handles,
            threads,
            cpu,
            Read("Write Backlog Items"),
            Read("Write Backlog MB"),
            Read("Files Uploaded Total"),
            Read("Throttled Requests/sec"),
            Read("Conflict Copies Total"),
            mittel);

        // Locked because Sample runs from the timer loop and also from Dispose.
        lock (Samples) Samples.Add(sample);
        var c = CultureInfo.InvariantCulture;
        var zeile = new StringBuilder();
        // The CSV shows local time while the sample keeps UTC. The invariant culture keeps a
        // decimal point regardless of system settings, and a null counter value appends nothing,
        // leaving an empty field.
        zeile.Append(now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", c)).Append(';')
            .Append(sample.OpsMin.ToString("0.0", c)).Append(';')
            .Append(sample.FehlerMin.ToString("0.0", c)).Append(';')
            .Append(speicher.ToString("0.0", c)).Append(';').Append(handles).Append(';').Append(threads).Append(';')
            .Append(cpu.ToString("0.0", c)).Append(';')
            .Append(sample.BacklogItems?.ToString("0", c)).Append(';')
            .Append(sample.BacklogMb?.ToString("0.0", c)).Append(';')
            .Append(sample.UploadsTotal?.ToString("0", c)).Append(';')
            .Append(sample.Throttled?.ToString("0.00", c)).Append(';')
            .Append(sample.ConflictCopies?.ToString("0", c));
        foreach (var t in Types)
        {
            // Types without operations in this window get two empty fields, so later columns stay
            // aligned with the header.
            if (mittel.TryGetValue(t, out var m)) zeile.Append(';').Append(m.Avg.ToString("0", c)).Append(';').Append(m.P95.ToString("0", c));
            else zeile.Append(";;");
        }

        lock (_csv) { _csv.WriteLine(zeile); _csv.Flush(); }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most five seconds for the loop to end; the loop itself handles the
        // cancellation.
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException)
        {
            // Abgebrochen
        }

        // Captures operations finished since the last tick, and must run before the CSV writer and
        // counters are disposed.
        Sample(); // letzter Messwert
        _csv.Dispose();
        foreach (var c in _counters.Values) c?.Dispose();
        _cts.Dispose();
    }
}
