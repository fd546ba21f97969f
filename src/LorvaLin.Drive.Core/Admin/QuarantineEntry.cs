/*
 * Immutable record of one entry's source path, drive and remote identifiers, size, hashes, last
 * error, host and reason.
 */
namespace LorvaLin.Drive.Core.Admin;

public sealed record QuarantineEntry(
    string OriginalPath, string DriveLetter, string DriveId, string Scope, string Key,
    string? RemoteId, string Operation, long Size, string? Sha256, string? QuickXor,
    DateTime SinceUtc, string? LastError, string File, string Host, string Reason);
