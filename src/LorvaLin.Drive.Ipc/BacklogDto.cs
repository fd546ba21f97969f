/*
 * Immutable record for one backlog item; the last two members default to null.
 */
using System;

namespace LorvaLin.Drive.Ipc;

public sealed record BacklogDto(
    string Path,
    string Drive,
    string Operation,
    long Bytes,
    string Reason,
    int Attempts,
    DateTime SinceUtc,
    DateTime? NextAttemptUtc = null,
    string? Error = null);
