using System.Text;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Logging;

namespace LorvaLin.Drive.Tests.Logging;

public sealed class LogQueryTests : IDisposable
{
    private static readonly Guid First = Guid.NewGuid(), Second = Guid.NewGuid();
    private readonly string _root = Directory.CreateTempSubdirectory("lorvalin-logquery-").FullName;
    private readonly string _db;

    public LogQueryTests() => _db = Path.Combine(_root, "log.db");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private async Task Fill()
    {
        var log = new SqliteActivityLog(_db, retentionDays: 30, maxMB: 100);
        log.Write(new LogEntry { TimestampUtc = DateTime.UtcNow.AddDays(-3), Category = LogCategory.Upload, Operation = "a",
            CorrelationId = First, LocalPath = @"X:\Angebote\100%_final.docx" });
        log.Write(new LogEntry { TimestampUtc = DateTime.UtcNow.AddHours(-1), Category = LogCategory.Upload, Severity = LogSeverity.Error,
            Operation = "b", CorrelationId = First, LocalPath = @"X:\Angebote\1000.docx" });
        log.Write(new LogEntry { Category = LogCategory.Conflict, Severity = LogSeverity.Warning, Operation = "c",
            CorrelationId = Second, Message = "Datei \"Plan\"; zweite Fassung" });
        await log.DisposeAsync();
    }

    private string Ops(LogFilter filter) => string.Concat(LogQuery.Query(_db, filter).Select(e => e.Operation));

    [Fact]
    public async Task Filters_by_time_category_severity_correlation_and_path_newest_first()
    {
        Assert.Empty(LogQuery.Query(_db, new LogFilter()));
        Assert.False(File.Exists(_db));
        await Fill();

        Assert.Equal("cba", Ops(new LogFilter()));
        Assert.Equal("cb", Ops(new LogFilter { FromUtc = DateTime.UtcNow.AddDays(-1) }));
        Assert.Equal("ba", Ops(new LogFilter { ToUtc = DateTime.UtcNow.AddMinutes(-30) }));
        Assert.Equal("ba", Ops(new LogFilter { Category = LogCategory.Upload }));
        Assert.Equal("cb", Ops(new LogFilter { MinSeverity = LogSeverity.Warning }));
        Assert.Equal("ba", Ops(new LogFilter { CorrelationId = First }));
        Assert.Equal("a", Ops(new LogFilter { PathContains = "100%_" }));
        Assert.Equal("c", Ops(new LogFilter { Limit = 1 }));
    }

    [Fact]
    public async Task Exports_csv_with_bom_semicolons_german_names_and_quoted_fields()
    {
        await Fill();
        var csv = Path.Combine(_root, "export.csv");

        LogQuery.ExportCsv(LogQuery.Query(_db, new LogFilter { CorrelationId = Second }), csv);

        var bytes = File.ReadAllBytes(csv);
        Assert.Equal(Encoding.UTF8.Preamble.ToArray(), bytes[..3]);
        var lines = File.ReadAllLines(csv);
        Assert.Equal(2, lines.Length);
        Assert.StartsWith("Zeit (UTC);Windows-Benutzer;", lines[0]);
        Assert.Contains(";Konflikt;Warnung;c;", lines[1]);
        Assert.Contains(";\"Datei \"\"Plan\"\"; zweite Fassung\";" + Second, lines[1]);
    }
}
