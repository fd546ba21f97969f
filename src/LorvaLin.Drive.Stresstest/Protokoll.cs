using System.Collections.Concurrent;
using System.Text.Json;

namespace LorvaLin.Drive.Stresstest;

/// <summary>Ein ausgeführter Vorgang – eine Zeile des Operationsprotokolls (JSON Lines).</summary>
internal sealed record OpRecord(
    DateTime Zeit,
    int Worker,
    string Vorgang,
    string Pfad,
    string Pfad2,
    long? Bytes,
    string Sha256,
    string QuickXor,
    long Ms,
    bool Ok,
    string Fehler,
    bool FehlerErwartet);

/// <summary>Zustand eines Testlaufs, vom Orchestrator und den Prüfungen gemeinsam benutzt.</summary>
internal sealed class RunContext : IDisposable
{
    /// <summary>Hält ein Laufzeitereignis mit Uhrzeit fest und gibt es auf der Konsole aus.</summary>
    public void Note(string text)
    {
        Notes.Add($"{DateTime.Now:HH:mm:ss} {text}");
        Console.WriteLine(text);
    }


    /// <summary>Kennzahlen je Vorgangsart. Atomare Zugriffe, da mehrere Aufgaben parallel arbeiten.</summary>
    public ConcurrentDictionary<OpType, int> Counts { get; } = new();
    /// <summary>Kennzahlen der Fehlschläge je Vorgangsart.</summary>
    public ConcurrentDictionary<OpType, int> ErrorCounts { get; } = new();

    /// <summary>Operationsprotokoll des Laufs (JSON Lines); Schreibzugriffe werden über <see cref="_opsSync"/> serialisiert.</summary>
    private readonly StreamWriter _ops;
    private readonly object _opsSync = new();


    public RunContext(Options options, string runId, string root, string reportDir, string workDir)
    {
        Options = options;
        RunId = runId;
        Root = root;
        RunRoot = Path.Combine(root, "_stress", runId);
        ReportDir = reportDir;
        WorkDir = workDir;
        Directory.CreateDirectory(reportDir);
        Directory.CreateDirectory(Path.Combine(workDir, "schatten"));
        // SourceDir reads Options and RunId, so it must come after both are assigned.
        Directory.CreateDirectory(SourceDir);
        // Append mode lets a rerun with the same run id add to the existing log instead of
        // replacing it. AutoFlush puts each line on disk right away, so the log survives a crash.
        // UTF-8 without BOM keeps the first line plain JSON.
        _ops = new StreamWriter(Path.Combine(reportDir, "ops-" + runId + ".jsonl"), append: true, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
    }


    public Options Options { get; }
    public string RunId { get; }
    public string Root { get; }
    /// <summary>Unterordner des Laufs im Stamm (_stress\{RunId}).</summary>
    public string RunRoot { get; }
    public string ReportDir { get; }
    public string WorkDir { get; }
    /// <summary>Pfad eines Schattenordners mit dem angegebenen Namen im Arbeitsordner.</summary>
    public string Shadow(string name) => Path.Combine(WorkDir, "schatten", name);

    /// <summary>Quellordner des Laufs: unter der Quellfreigabe, falls angegeben, sonst im Arbeitsordner.</summary>
    public string SourceDir => Options.SourceShare is { } base_
        ? Path.Combine(base_, "_ctd-stresstest-quelle", RunId)
        : Path.Combine(WorkDir, "quelle");

    /// <summary>Absoluter Pfad eines relativen Pfads im Laufordner.</summary>
    public string Full(string relative) => Path.Combine(RunRoot, ExpectedState.Norm(relative));
    private string? _libraryPath;
    /// <summary>Absoluter Serverpfad der Schattenbibliothek, z. B. /sites/CTD-Stresstest/Freigegebene Dokumente.</summary>
    public string LibraryServerPath => _libraryPath ??= Options.TargetUrl is { } target && Uri.TryCreate(target, UriKind.Absolute, out var uri)
        ? Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/')
        : "/sites/CTD-Stresstest/Freigegebene Dokumente";

    /// <summary>Länge des absoluten Serverpfads, den ein relativer Pfad im Laufordner auf dem Server erhält.</summary>
    public int ServerPathLength(string relative)
    {
        // Trimming makes an empty relative path or a bare "\" yield the run folder itself, with no
        // trailing separator.
        var inner = ExpectedState.Norm(relative).Trim('\\');
        var sub = $"_stress\\{RunId}" + (inner.Length > 0 ? "\\" + inner : "");
        // The +1 is the separator between library path and subpath. Example: the 44-character
        // default library, run id "yyyyMMdd-HHmmss-7" (17 characters) and "a.txt" give 44 + 1 + (8
        // + 17 + 6) = 76.
        return LibraryServerPath.Length + 1 + sub.Length;
    }

    /// <summary>Protokolliert einen ausgeführten Vorgang und führt die Kennzahlen nach.</summary>
    public void Record(int worker, OpType type, string path, string? path2, long? bytes, Hashes? hashes, long ms, Exception? error, bool errorExpected = false)
    {
        // UTC time is used because disruption windows are compared against this stamp, so their
        // From/To must also be UTC. The local time in Note is for display only.
        var when = DateTime.UtcNow;
        // Ein Fehlschlag gilt auch als erwartet, wenn er in das Zeitfenster einer bewussten Störung fällt.
        var expected = errorExpected || (error is not null && InDisruption(when));
        var rec = new OpRecord(
            when, worker, OpNames.Of(type), path, path2, bytes, hashes?.Sha256, hashes?.QuickXor, ms,
            error is null, error is null ? null : $"{error.GetType().Name}: {error.Message}", expected);

        // Counts include failed operations. ErrorCounts holds the failed subset.
        Counts.AddOrUpdate(type, 1, static (_, c) => c + 1);
        if (error is not null)
        {
            ErrorCounts.AddOrUpdate(type, 1, static (_, c) => c + 1);
            if (!expected)
            {
                UnexpectedErrors.Add(rec);
            }
        }
        // Only successful writes add to the byte total. Interlocked is needed because many workers
        // update the shared field.
        if (bytes is { } b && error is null)
        {
            Interlocked.Add(ref BytesWritten, b);
        }
        Window.Enqueue((when, type, ms, error is null, expected));

        // Serializing outside the lock keeps the lock short. The lock is needed because
        // StreamWriter is not thread-safe.
        var line = JsonSerializer.Serialize(rec);
        lock (_opsSync)
        {
            _ops.WriteLine(line);
        }
    }

    /// <summary>Hält einen unerwarteten Befund fest, der keinem einzelnen Vorgang zugeordnet ist.</summary>
    public void RecordFinding(string text)
    {
        Note(text);
        // Worker 0 and operation "befund" mark a finding. It always counts as failed and never as
        // expected.
        UnexpectedErrors.Add(new OpRecord(DateTime.UtcNow, 0, "befund", null, null, null, null, null, 0, false, text, false));
    }


    /// <summary>Unerwartete Fehlschläge und Befunde.</summary>
    public ConcurrentBag<OpRecord> UnexpectedErrors { get; } = new();

    /// <summary>Festgestellte lokale Abweichungen.</summary>
    public ConcurrentBag<string> LocalMismatches { get; } = new();
    /// <summary>Festgestellte Office-Hänger.</summary>
    public ConcurrentBag<string> OfficeHangs { get; } = new();

    /// <summary>Laufzeitereignisse mit Uhrzeit.</summary>
    public ConcurrentBag<string> Notes { get; } = new();

    /// <summary>Zeitfenster bewusster Störungen; Fehlschläge darin und bis 90 Sekunden danach gelten als erwartet.</summary>
    public ConcurrentBag<(DateTime From, DateTime To, string Ursache)> Disruptions { get; } = new();

    /// <summary>Zeitreihe der Vorgänge (Zeit, Art, Dauer, Erfolg, erwartet).</summary>
    public ConcurrentQueue<(DateTime Zeit, OpType Typ, long Ms, bool Ok, bool Erwartet)> Window { get; } = new();

    /// <summary>
    /// The window end is stretched by 90 s and both ends are inclusive. Example: a disruption
    /// ending at 12:00:30 covers failures up to 12:02:00.
    /// </summary>
    public bool InDisruption(DateTime t) => Disruptions.Any(d => t >= d.From && t <= d.To.AddSeconds(90));
    public long BytesWritten;
    /// <summary>Anzahl der Fehlschläge wegen vollen Datenträgers.</summary>
    public long DiskFullCount;

    public DateTime StartedUtc { get; } = DateTime.UtcNow; public DateTime? EndedUtc { get; set; }

    public ExpectedState State { get; set; } = new();

    public const int MaxServerPath = 400;

    public void Dispose() => _ops.Dispose();

    /// <summary>
    /// The seed is formatted with the invariant culture so the id never depends on the machine's
    /// number format. Example: seed 42 gives "yyyyMMdd-HHmmss-42" in local time.
    /// </summary>
    public static string NewRunId(int seed) => DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + seed.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
