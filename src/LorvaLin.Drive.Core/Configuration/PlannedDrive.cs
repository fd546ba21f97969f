namespace LorvaLin.Drive.Core.Configuration;

/// <summary>
/// One planned drive of the complete list with Explorer details: SharePoint library,
/// Teams automatic, OneDrive, website search or list with letter, source, target and collision reason.
/// </summary>
public sealed record PlannedDrive(string Letter, string Name, string Kind, AccessMode AccessMode, string? Source, string Target, string? BlockedReason);
