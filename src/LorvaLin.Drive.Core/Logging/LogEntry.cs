/*
 * Holds one logged event as an immutable record. Category and Operation must be set when it is
 * created. The timestamp defaults to the current UTC time and the severity to Info.
 */
using System;

namespace LorvaLin.Drive.Core.Logging;

/// <summary>Ein einzelnes protokolliertes Ereignis.</summary>
public sealed record LogEntry
{
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public required LogCategory Category { get; init; }
    public LogSeverity Severity { get; init; } = LogSeverity.Info;
    public required string Operation { get; init; }
    public string? Result { get; init; }
    public string? Message { get; init; }

    public Guid? CorrelationId { get; init; }

    public string? WindowsUser { get; init; }
    public string? Upn { get; init; }
    public int? SessionId { get; init; }
    public string? MachineName { get; init; }
    public string? AgentVersion { get; init; }

    public string? DriveLetter { get; init; }
    public string? TargetUrl { get; init; }
    public string? DriveId { get; init; }
    public string? LocalPath { get; init; }

    public string? ProcessName { get; init; }
    public int? ProcessId { get; init; }

    public string? ItemId { get; init; }

    /// <summary>ETag des Items vor der Operation.</summary>
    public string? ETagBefore { get; init; }
    /// <summary>
    /// Read together with ETagBefore, it shows whether the item changed during the operation.
    /// </summary>
    public string? ETagAfter { get; init; }

    public string? VersionAfter { get; init; }

    public string? SavePattern { get; init; }

    public long? DurationMs { get; init; }

    public string? ErrorCode { get; init; }
    public string? ErrorText { get; init; }

    /// <summary>
    /// Defaults to zero; the record itself never assigns a value, so whoever creates or stores the
    /// entry must set it.
    /// </summary>
    public long Id { get; init; }
}
