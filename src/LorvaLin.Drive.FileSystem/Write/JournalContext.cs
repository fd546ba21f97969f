namespace LorvaLin.Drive.FileSystem.Write;

/// <summary>
/// Carries the identity of a drive (scope, ids, letter, url, label).
/// </summary>
public sealed record JournalContext(string Scope, string DriveId, string RootItemId, string DriveLetter, string TargetUrl, string Label);
