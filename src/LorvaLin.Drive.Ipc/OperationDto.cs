/*
 * Immutable record of one operation; the correlation id defaults to null and IsError to false.
 */
using System;

namespace LorvaLin.Drive.Ipc;

public sealed record OperationDto(
    DateTime TimeUtc,
    string Path,
    string Operation,
    string Result,
    string? Version,
    long? DurationMs,
    Guid? CorrelationId = null,
    bool IsError = false);
