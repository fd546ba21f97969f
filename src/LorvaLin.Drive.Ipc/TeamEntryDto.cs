namespace LorvaLin.Drive.Ipc;

/// <summary>
/// Ein Share-Eintrag im Agent-Snapshot mit Name, Art, Zustand, Ordner, Grund, Gruppen-Id und der Angabe, ob es sich um einen Kanal handelt.
/// </summary>
public sealed record TeamEntryDto(string Name, string Kind, string State, string? Folder, string Reason, string GroupId, bool IsChannel);
