namespace LorvaLin.Drive.Core.Licensing;

/// <summary>Editions- und Zusatzbaustein-Tabelle aus dem fünften Nachtrag: Quelle der Wahrheit dort, Fachkopie des Gegenstücks <c>Editions.cs</c> im Lizenzdienst.</summary>
public static class LicenseEditions
{
    /// <summary>Höchstzahl eingebundener Laufwerke in „LorvaLin Express“.</summary>
    public const int ExpressMaxDrives = 3;

    /// <summary>Optionscode: Migrationsvorgaben auslesen.</summary>
    public const string MigrationOption = "lorvalin.migrate";

    /// <summary>Zusatzbausteine. Alles Übrige steckt in LorvaLin Plus.</summary>
    private static readonly Dictionary<Feature, string> AddOns = new() { [Feature.Migration] = "Migration" };

    /// <summary>Zusatzbausteine, die auf einen Optionscode ausgestellt werden (Anhang A).</summary>
    private static readonly Dictionary<string, string> Options = new(StringComparer.OrdinalIgnoreCase) { [MigrationOption] = "Migration" };

    /// <summary>Mehrbenutzer-Host, zentrale Zuteilung, unbegrenzte Laufwerke: in jeder Ausbaustufe geprüft (Anhang A).</summary>
    private static readonly Feature[] FullFeatures = [Feature.MultiUserHost, Feature.CentralDriveAssignment, Feature.UnlimitedDrives];

    /// <summary>Ob die Ausbaustufe das Recht aus seiner Leiste aus- oder abstellt (<c>editions.pow1</c>).</summary>
    public static bool Includes(LicenseEdition edition, Feature feature) =>
        edition != LicenseEdition.Express && FullFeatures.Contains(feature);

    /// <summary>Deutscher Anzeigename eines Zusatzbausteins.</summary>
    public static string? AddOnName(Feature feature) => AddOns.GetValueOrDefault(feature);

    /// <summary>Anzeigename des Zusatzbausteins hinter einem Optionscode (<c>null</c> = unbekannter Code).</summary>
    public static string? FeatureForOption(string optionCode) => Options.GetValueOrDefault(optionCode);

    /// <summary>Wert des Merkmals <c>ed</c>, beliebige Groß-/Kleinschreibung, mit den gelebten Schreibungen als Vollversion (<c>editions.norm1</c>).</summary>
    public static LicenseEdition Parse(string? ed, out bool known)
    {
        // Set first, because only the fallback branch sets it to false.
        known = true;
        // Null, empty and whitespace-only values all become "" and count as Full. Case and
        // surrounding spaces are ignored.
        string key = ed?.Trim().ToUpperInvariant() ?? "";
        return key switch
        {
            "" or "FULL" or "VOLLVERSION" or "STANDARD" => LicenseEdition.Full,
            "EXPRESS" => LicenseEdition.Express,
            "PLUS" => LicenseEdition.Plus,
            _ => Unknown(out known),
        };

        // An unrecognised value still gives Full, the same as no value. Only known = false tells
        // it apart, and Rank ignores that flag.
        static LicenseEdition Unknown(out bool known)
        {
            known = false;
            return LicenseEdition.Full;
        }
    }

    /// <summary>Stufe des Wertes für den Vergleich Lizenzbasis gegen Endgerätstand (Standard 2, Express 1, Plus 3; unbekannter Wert wie Standard).</summary>
    public static int Rank(string? ed) => Parse(ed, out _) switch
    {
        LicenseEdition.Express => 1,
        LicenseEdition.Plus => 3,
        _ => 2,
    };

    /// <summary>Anzeigename der Ausbaustufe.</summary>
    public static string DisplayName(LicenseEdition edition) => edition switch
    {
        LicenseEdition.Express => "Express",
        LicenseEdition.Plus => "Plus",
        _ => "Standard",
    };
}
