/*
 * Positional record for one cache entry, compared by value across all six fields.
 */
namespace LorvaLin.Drive.Ipc;

public sealed record CacheEntryDto(
    string Name,
    string Drive,
    long Size,
    DateTime LastAccessUtc,
    string State,
    bool Protected);
