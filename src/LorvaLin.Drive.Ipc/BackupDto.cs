namespace LorvaLin.Drive.Ipc;

/// <summary>Gesicherte Fassung einer Datei (z. B. bei einem Konflikt): Zeitpunkt (UTC), Originalpfad, Ablage der Sicherung und Anlass.</summary>
public sealed record BackupDto(DateTime TimeUtc, string OriginalPath, string BackupPath, string Reason);
