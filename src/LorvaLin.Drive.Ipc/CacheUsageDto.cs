/*
 * Positional record pairing a drive string with byte and file totals.
 */
namespace LorvaLin.Drive.Ipc;

public sealed record CacheUsageDto(
    string Drive,
    long Bytes,
    int Files);
