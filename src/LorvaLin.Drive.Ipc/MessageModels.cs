/*
 * Declares immutable, init-only records of performance figures for System.Text.Json to serialize;
 * PerformanceDto nests per-drive, slow-operation and lock-hold lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvaLin.Drive.Ipc;

public sealed record PerformanceDto
{
    public double DownMBps { get; init; }
    public double UpMBps { get; init; }
    public double DownMBps60 { get; init; }
    public double UpMBps60 { get; init; }
    /// <summary>
    /// Nullable averages let a missing figure arrive as null, so receivers can tell "no value"
    /// apart from a real zero.
    /// </summary>
    public double? AvgOpenWaitMs { get; init; }
    public double? AvgGraphLatencyMs { get; init; }
    public bool Throttling { get; init; }
    public double ThrottledPerMinute { get; init; }
    public int BacklogItems { get; init; }
    public long BacklogMB { get; init; }
    public int OldestBacklogSec { get; init; }
    public double? ReadCacheHitRatio { get; init; }
    /// <summary>
    /// Empty-string defaults keep these non-null when they are left unset or absent from JSON.
    /// </summary>
    public string CounterState { get; init; } = "";
    public string InstancePrefix { get; init; } = "";
    /// <summary>
    /// Empty-array defaults mean consumers can enumerate every list without null checks.
    /// </summary>
    public IReadOnlyList<double> HistoryDown { get; init; } = Array.Empty<double>();
    public IReadOnlyList<double> HistoryUp { get; init; } = Array.Empty<double>();
    public int HistoryStepSeconds { get; init; } = 5;
    public IReadOnlyList<DrivePerformanceDto> Drives { get; init; } = Array.Empty<DrivePerformanceDto>();

    /// <summary>
    /// Unlike the other flags, this one is true unless set otherwise.
    /// </summary>
    public bool StepTiming { get; init; } = true;
    public double? AvgLockWaitMs { get; init; }
    public double? AvgSqliteCommitMs { get; init; }
    public int SlowLogThresholdMs { get; init; }
    public int SlowOperationsLastHour { get; init; }
    public long SlowOperationsSuppressed { get; init; }
    public IReadOnlyList<SlowOperationDto> SlowOperations { get; init; } = Array.Empty<SlowOperationDto>();
    public IReadOnlyList<LockHoldDto> LockHolds { get; init; } = Array.Empty<LockHoldDto>();
}

/// <summary>
/// Positional record whose constructor parameters become its init-only properties.
/// </summary>
public sealed record LockHoldDto(string Holder, long Count, double MeanMs, double P99Ms, double MaxMs, double JournalMs);
