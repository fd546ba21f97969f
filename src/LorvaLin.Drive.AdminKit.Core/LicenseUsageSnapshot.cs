using System.Text.Json;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Ergebnis der letzten Ermittlung der Lizenznutzung, ohne Namen, für Bereitschaftscheck und
/// Diagnosepaket auf Geräteebene abgelegt.
/// </summary>
public sealed record LicenseUsageSnapshot(DateTime CreatedUtc, int DistinctUsers, int? Seats, int Days, string Source)
{
    /// <summary>CommonApplicationData/LorvaLin.Drive/AdminKit/lizenznutzung.json.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LorvaLin.Drive", "AdminKit", "lizenznutzung.json");

    /// <summary>Mehr Benutzer als lizenziert.</summary>
    public bool Exceeded => Seats is { } s && DistinctUsers > s;

    /// <summary>Liest den Stand; null, wenn keiner vorliegt oder er nicht lesbar ist.</summary>
    public static LicenseUsageSnapshot? Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<LicenseUsageSnapshot>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Speichert den Stand; false, wenn das Verzeichnis nicht beschreibbar ist.</summary>
    public bool TrySave(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(this));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
