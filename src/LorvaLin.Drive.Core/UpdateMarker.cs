namespace LorvaLin.Drive.Core;

/// <summary>Markerdatei des Setup-Programms: solange sie gilt, läuft ein Update.</summary>
public static class UpdateMarker
{
    /// <summary>Marker gilt nur zwei Stunden; ein älterer Marker gilt als verwaist.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(2);

    public static string DefaultPath =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LorvaLin.Drive", "Setup", "update.aktiv");

    public static bool IsActive(string? path = null, DateTime? nowUtc = null)
    {
        try
        {
            var info = new System.IO.FileInfo(path ?? DefaultPath);
            return info.Exists && (nowUtc ?? DateTime.UtcNow) - info.LastWriteTimeUtc < MaxAge;
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
