namespace LorvaLin.Drive.FileSystem.Capacity;

/// <summary>
/// Ergebnis der zentralen Schreib-Entscheidung: entweder ein knappes „Ja" (ggf. nach
/// der angegebenen künstlichen Verzögerung) oder ein hartes „Nein" mit Begründung.
/// </summary>
public readonly record struct WriteDecision(bool DiskFull, TimeSpan Delay, string? Reason)
{
    /// <summary>Freier Lauf ohne Verzögerung.</summary>
    public static readonly WriteDecision Allow = new(false, TimeSpan.Zero, null);
}

/// <summary>
/// Abfrage des realen Volumens (austauschbar, etwa durch einen Stub in Tests).
/// </summary>
public interface IVolumeProbe
{
    long FreeBytes(string path);
    long TotalBytes(string path);
}

/// <summary>
/// Abfrage über die Laufwerksangaben des Wurzelverzeichnisses des angegebenen Pfads.
/// </summary>
public sealed class WindowsVolumeProbe : IVolumeProbe
{
    /// <summary>
    /// Relative paths are made absolute first so a root exists; AvailableFreeSpace reflects the
    /// caller's quota and may fall below the drive's free space.
    /// </summary>
    public long FreeBytes(string path) => new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path))!).AvailableFreeSpace;
    /// <summary>
    /// TotalSize ignores quotas and reports the whole drive.
    /// </summary>
    public long TotalBytes(string path) => new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path))!).TotalSize;
}
