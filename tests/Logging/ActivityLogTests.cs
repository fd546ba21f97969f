using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Logging;

namespace LorvaLin.Drive.Tests.Logging;

public sealed class ActivityLogTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lorvalin-log-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Writes_queued_entries_to_log_db_and_removes_those_past_retention()
    {
        var db = Path.Combine(_root, "S-1-5-21-1", "log.db");
        var log = new SqliteActivityLog(db, retentionDays: 30, maxMB: 100);
        log.Write(new LogEntry { TimestampUtc = DateTime.UtcNow.AddDays(-40), Category = LogCategory.Upload, Operation = "Hochladen" });
        log.Info(LogCategory.Mount, "Verbinden", "Laufwerk verbunden", driveLetter: "X");
        log.Write(new LogEntry { Category = LogCategory.Mount, Severity = LogSeverity.Debug, Operation = "Debug" });
        await log.DisposeAsync();

        var entry = Assert.Single(LogQuery.Query(db, new LogFilter()));
        Assert.Equal(("Verbinden", "X", "OK", LogSeverity.Info), (entry.Operation, entry.DriveLetter, entry.Result, entry.Severity));
        Assert.Equal(Environment.MachineName, entry.MachineName);
    }
}
