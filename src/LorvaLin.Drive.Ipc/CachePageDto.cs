/*
 * Immutable record grouping cache totals, quota, free space, per-drive usage and entries, all set
 * through init-only properties.
 */
using System.Collections.Generic;

namespace LorvaLin.Drive.Ipc;

public sealed record CachePageDto
{
    public long TotalBytes { get; init; }
    public long QuotaBytes { get; init; }
    public int TotalFiles { get; init; }
    public int MatchingFiles { get; init; }
    public long VolumeFreeBytes { get; init; }
    public string CacheDirectory { get; init; } = "";
    public string Profile { get; init; } = "";
    /// <summary>
    /// Both lists default to empty arrays, so readers never get null when they are left unset.
    /// </summary>
    public IReadOnlyList<CacheUsageDto> PerDrive { get; init; } = System.Array.Empty<CacheUsageDto>();
    public IReadOnlyList<CacheEntryDto> Entries { get; init; } = System.Array.Empty<CacheEntryDto>();
}
