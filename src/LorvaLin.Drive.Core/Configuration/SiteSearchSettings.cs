namespace LorvaLin.Drive.Core.Configuration;

/// <summary>
/// Einstellungen der SharePoint-Sitesuche: welche Sites gesucht und unter welchem Laufwerksbuchstaben
/// und Namen sie als eine Netzlaufwerk-Wurzel eingehängt werden.
/// </summary>
public sealed record SiteSearchSettings
{
    public const int DefaultRefreshMinutes = 60;
    public const int DefaultMaxSites = 200;
    public const string DefaultDisplayName = "Websites";

    public bool Enabled { get; init; }
    public string Letter { get; init; } = "W";

    /// <summary>Angezeigter Name der Laufwerkswurzel.</summary>
    public string DisplayName { get; init; } = DefaultDisplayName;
    public AccessMode AccessMode { get; init; } = AccessMode.ReadOnly;
    public SiteTypes SiteTypes { get; init; } = SiteTypes.Team;

    /// <summary>Platzhaltermuster des Site-Namens.</summary>
    public IReadOnlyList<string> IncludePatterns { get; init; } = [];
    public IReadOnlyList<string> ExcludePatterns { get; init; } = [];

    public int MaxSites { get; init; } = DefaultMaxSites;

    public int RefreshMinutes { get; init; } = DefaultRefreshMinutes;
    public LibraryMode LibraryMode { get; init; } = LibraryMode.DefaultLibrary;

    public bool HideWithoutMembership { get; init; } = true;

    public IReadOnlyDictionary<string, string> Sources { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Die Einstellungen (ohne <see cref="Sources"/>) als Vergleichswert, mit <c>|</c> getrennt.
    /// </summary>
    public string Fingerprint =>
        string.Join("|", Enabled, Letter, DisplayName, AccessMode, (int)SiteTypes,
            string.Join(";", IncludePatterns), string.Join(";", ExcludePatterns),
            MaxSites, RefreshMinutes, LibraryMode, HideWithoutMembership);
}
