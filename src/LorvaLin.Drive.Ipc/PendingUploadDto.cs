namespace LorvaLin.Drive.Ipc;

/// <summary>Eintrag der Upload-Queue: Pfad, Operation, Zustand, Zeitpunkt (UTC) seit dem Zustand und Fehlertext.</summary>
public sealed record PendingUploadDto(string Path, string Operation, string State, DateTime SinceUtc, string? Error = null);
