namespace LorvaLin.Drive.Core.Licensing;

/// <summary>Ein Laufwerk aus der Konfiguration, wie es die Lizenzprüfung sieht.</summary>
public sealed record EditionDrive(
    string ConfigKey,
    string Letter,
    string Name,
    string Kind,
    bool Central,
    bool ConfiguredReadOnly,
    bool Blocked = false)
{
    public string Identity => LicensedDrives.Identity(ConfigKey);
}
