namespace LorvaLin.Drive.FileSystem;

/// <summary>Ein laufender Transfer mit seinem Fortschritt.</summary>
/// <param name="Path">Der Pfad im Ordner.</param>
/// <param name="Drive">Das Laufwerk.</param>
/// <param name="Upload">true für Hochladen, false für Laden.</param>
/// <param name="Size">Die Größe in Bytes.</param>
/// <param name="Done">Die bereits übertragenen Bytes.</param>
/// <param name="BytesPerSecond">Die gemessene Geschwindigkeit.</param>
/// <param name="StartedUtc">Der Beginn.</param>
public sealed record TransferInfo(
    string Path, string Drive, bool Upload, long Size, long Done,
    double BytesPerSecond, DateTime StartedUtc);
