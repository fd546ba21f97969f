/*
 * Holds one drive's status as an immutable record filled by an object initializer, where every
 * required member must be set.
 */
using System;
using System.Collections.Generic;
using LorvaLin.Drive.Core.Configuration;

namespace LorvaLin.Drive.FileSystem;

public sealed record DriveStatus
{
    /// <summary>
    /// Carries no SetsRequiredMembers attribute, so callers using it must still initialize each
    /// required property.
    /// </summary>
    public DriveStatus()
    {
    }
    
    public required string Letter { get; init; }
    public required string Label { get; init; }
    public required string Kind { get; init; }
    public string? Hint { get; init; }
    public required string Url { get; init; }
    public required string Source { get; init; }
    public AccessMode AccessMode { get; init; }
    public DriveState State { get; init; }
    public string Message { get; init; } = "";
    public string? DriveId { get; init; }
    public string? WebUrl { get; init; }
    /// <summary>
    /// Null keeps an unknown setting distinct from false.
    /// </summary>
    public bool? VersioningEnabled { get; init; }
    public DateTime? LastSyncUtc { get; init; }
    public int ItemCount { get; init; } = 0;
    /// <summary>
    /// Lists default to empty arrays; record equality compares these lists by reference, not by
    /// contents.
    /// </summary>
    public IReadOnlyList<string> Folders { get; init; } = [];
    public IReadOnlyList<string> MarkedForRemoval { get; init; } = [];
    public IReadOnlyList<TeamOverview> Teams { get; init; } = [];
    public IReadOnlyList<CollectionEntryOverview> Entries { get; init; } = [];
}
