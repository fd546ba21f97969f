namespace LorvaLin.Drive.Core.Licensing;

/// <summary>
/// Welche eingetragenen Laufwerke der laufende Lauf einbindet, nach dem Stand der Lizenz.
/// Bereits bekannte Laufwerke bleiben zugänglich; neue folgen der Lizenz.
/// </summary>
public static class LicensedDrives
{
    /// <summary>Vergleichsschlüssel eines Konfigurationseintrags: die ersten zwei Teile, bei „Zuordnung“ drei, in Großbuchstaben.</summary>
    public static string Identity(string configKey)
    {
        var parts = configKey.Split('|');
        // Entries starting with "Zuordnung" compare on three parts and all others on two, so
        // "a|b|c" gives "A|B".
        var take = parts.Length > 0 && parts[0] == "Zuordnung" ? 3 : 2;
        // Keys with fewer parts stay whole. Upper-casing lets keys that differ only in letter case
        // count as the same drive.
        return string.Join('|', parts.Take(Math.Min(take, parts.Length))).ToUpperInvariant();
    }

    /// <summary>
    /// Neue Laufwerke nur, wenn die Lizenz es zulässt; bekannte Laufwerke immer.
    /// </summary>
    public static bool MayMount(string configKey, bool newDrivesAllowed,
        IReadOnlySet<string> known) =>
        newDrivesAllowed || known.Contains(Identity(configKey));
}
