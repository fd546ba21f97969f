using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.FileSystem;

namespace LorvaLin.Drive.Agent;

/// <summary>
/// Zwischen Laufwerke und Protokoll geschaltet: reicht jeden Eintrag an das Protokoll weiter und hält
/// für das Statusfenster fest, was gerade übertragen wird, was in den letzten 5 Minuten übertragen wurde,
/// die letzten Vorgänge und ob die Verbindung gerade gestört oder gedrosselt ist.
/// </summary>
internal sealed class ActivityTracker : IActivityLog, ITransferMonitor
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan TroubleAge = TimeSpan.FromMinutes(2);
    private const int RecentMax = 100;

    private readonly IActivityLog _log;
    private readonly object _sync = new();
    private readonly List<Transfer> _running = [];
    private readonly Queue<(DateTime TimeUtc, bool Upload, long Bytes)> _done = new();
    private readonly LinkedList<CompletedOperation> _recent = new();
    private DateTime _throttledUtc = DateTime.MinValue;
    private DateTime _disconnectedUtc = DateTime.MinValue;

    public ActivityTracker(IActivityLog log) => _log = log;

    public bool DebugEnabled
    {
        get => _log.DebugEnabled;
        set => _log.DebugEnabled = value;
    }

    public void SetUpn(string upn) => _log.SetUpn(upn);

    public void Write(LogEntry entry)
    {
        _log.Write(entry);
        lock (_sync)
        {
            switch (entry.Category)
            {
                case LogCategory.Throttling when entry.Severity >= LogSeverity.Warning:
                    _throttledUtc = entry.TimestampUtc;
                    break;
                case LogCategory.Connection when entry.Severity >= LogSeverity.Warning:
                    _disconnectedUtc = entry.TimestampUtc;
                    break;
                case LogCategory.Connection when entry.Severity == LogSeverity.Info:
                    _disconnectedUtc = DateTime.MinValue; // Verbindung wiederhergestellt
                    break;
            }
            if (entry.Category is not (LogCategory.FileOperation or LogCategory.Upload or LogCategory.Download
                or LogCategory.Conflict or LogCategory.Backup)) return;
            if (entry.Severity < LogSeverity.Info) return;
            if (entry.Category is LogCategory.Upload or LogCategory.Download && entry.Result == "OK")
            {
                _throttledUtc = DateTime.MinValue;
                _disconnectedUtc = DateTime.MinValue;
            }
            _recent.AddFirst(new CompletedOperation(entry.TimestampUtc, entry.LocalPath ?? entry.TargetUrl ?? "",
                entry.Operation, entry.Result ?? "", entry.VersionAfter ?? "", entry.DurationMs, entry.CorrelationId,
                entry.Severity >= LogSeverity.Error));
            while (_recent.Count > RecentMax) _recent.RemoveLast();
        }
    }

    public ITransfer Begin(string path, string drive, bool upload, long size)
    {
        var transfer = new Transfer(this, path, drive, upload, size);
        lock (_sync) _running.Add(transfer);
        return transfer;
    }

    /// <summary>Die laufenden Übertragungen mit ihrem Fortschritt.</summary>
    public IReadOnlyList<TransferInfo> Transfers()
    {
        var now = DateTime.UtcNow;
        lock (_sync)
        {
            return _running.Select(t =>
            {
                var seconds = (now - t.StartedUtc).TotalSeconds;
                return new TransferInfo(t.Path, t.Drive, t.Upload, t.Size, t.Done,
                    seconds > 0 ? t.Done / seconds : 0, t.StartedUtc);
            }).ToList();
        }
    }

    /// <summary>Hoch- und heruntergeladene Bytes und Dateien der letzten 5 Minuten.</summary>
    public (long UpBytes, int UpFiles, long DownBytes, int DownFiles) Throughput()
    {
        lock (_sync)
        {
            Prune(DateTime.UtcNow);
            var up = _done.Where(d => d.Upload).ToList();
            var down = _done.Where(d => !d.Upload).ToList();
            return (up.Sum(d => d.Bytes), up.Count, down.Sum(d => d.Bytes), down.Count);
        }
    }

    /// <summary>Die letzten Vorgänge, die neuesten zuerst.</summary>
    public IReadOnlyList<CompletedOperation> Recent()
    {
        lock (_sync) return _recent.ToList();
    }

    /// <summary>„Drosselung“, „Verbindung“ oder <c>null</c>, solange nichts die Übertragung stört.</summary>
    public string? CurrentConnectionTrouble()
    {
        var now = DateTime.UtcNow;
        lock (_sync)
        {
            if (now - _disconnectedUtc < TroubleAge) return "Verbindung";
            if (now - _throttledUtc < TroubleAge) return "Drosselung";
            return null;
        }
    }

    private void Ended(Transfer transfer, bool completed)
    {
        lock (_sync)
        {
            if (!_running.Remove(transfer) || !completed) return;
            var now = DateTime.UtcNow;
            _done.Enqueue((now, transfer.Upload, transfer.Size));
            Prune(now);
        }
    }

    private void Prune(DateTime now)
    {
        while (_done.Count > 0 && now - _done.Peek().TimeUtc > Window) _done.Dequeue();
    }

    private sealed class Transfer(ActivityTracker owner, string path, string drive, bool upload, long size) : ITransfer
    {
        private long _done;
        private int _ended;

        public string Path { get; } = path;
        public string Drive { get; } = drive;
        public bool Upload { get; } = upload;
        public long Size { get; } = size;
        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        public long Done => Interlocked.Read(ref _done);

        public void Report(long done) => Interlocked.Exchange(ref _done, done);

        public void Complete()
        {
            Interlocked.Exchange(ref _done, Size);
            if (Interlocked.Exchange(ref _ended, 1) == 0) owner.Ended(this, true);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0) owner.Ended(this, false);
        }
    }
}
