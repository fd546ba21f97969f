/*
 * Record types for queued write-engine entries and retry backlog items, plus an exception raised
 * when a target is already mounted.
 */
using System;
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.FileSystem.Write;

/// <summary>Ein ausstehender Eintrag der Write-Engine mit Pfad, Operation,
/// Zustand, Zeitpunkt, letztem Fehler und Scope.</summary>
public sealed record PendingUpload(
    string LocalPath,
    string Operation,
    string State,
    DateTime SinceUtc,
    string? Error,
    string? Scope);

/// <summary>
/// Unlike PendingUpload, it also carries the drive, byte count, attempt count, optional
/// next-attempt time and error kind.
/// </summary>
public sealed record BacklogItem(
    string LocalPath,
    string Drive,
    string Operation,
    long Bytes,
    string? Reason,
    int Attempts,
    DateTime SinceUtc,
    DateTime? NextAttemptUtc,
    string? Error,
    string? ErrorKind);

/// <summary>
/// Handlers catching InvalidOperationException also catch this.
/// </summary>
public sealed class ScopeInUseException : InvalidOperationException
{
    public ScopeInUseException(string mountedAt)
        : base($"Das Ziel ist bereits unter {mountedAt} eingehängt.") => MountedAt = mountedAt;

    /// <summary>
    /// The constructor body assigns mountedAt after the null! initializer runs.
    /// </summary>
    public string MountedAt { get; } = null!;
}
