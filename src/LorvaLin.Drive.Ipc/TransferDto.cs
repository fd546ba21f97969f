/*
 * Immutable record of one transfer's size, progress, rate and start.
 */
using System;

namespace LorvaLin.Drive.Ipc;

public sealed record TransferDto(
    string Path,
    string Drive,
    string Direction,
    long Size,
    long Done,
    double BytesPerSecond,
    DateTime StartedUtc);
