/*
 * Positional record of query options, where Filter and Sort may be null.
 */
namespace LorvaLin.Drive.Ipc;

public sealed record CacheQueryDto(
    string? Filter,
    string? Sort,
    bool Descending,
    int Offset,
    int Limit);
