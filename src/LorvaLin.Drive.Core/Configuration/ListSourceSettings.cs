namespace LorvaLin.Drive.Core.Configuration;

/// <summary>One additional SharePoint list. Each list lives under its own
/// drive letter; the read-only flag of libraries lives on the <see cref="DriveMapping"/> itself.</summary>
public sealed record ListSourceSettings
{
    /// <summary>The generic title field of Microsoft Lists and the usual default.</summary>
    public const string DefaultTitleField = "Title";
    /// <summary>Every 60 minutes — offline the last listing is kept.</summary>
    public const int DefaultRefreshMinutes = 60;

    /// <summary>Position 1..10; the lowest-numbered list owns a contested letter.</summary>
    public int Slot { get; init; }

    /// <summary>The drive letter without a colon.</summary>
    public required string Letter { get; init; }

    /// <summary>The webUrl of the hosting SharePoint site.</summary>
    public required string SiteUrl { get; init; }

    /// <summary>The human list title, e.g. „Ausführungen/Aufgaben“.</summary>
    public required string List { get; init; }

    /// <summary>The internal name of the person column, e.g. "AuftragnehmerLookup", "SachbearbeiterLookup".</summary>
    public required string PersonField { get; init; }

    /// <summary>The internal name of the Hyperlink column, e.g. "URLUnterlagen", "URL_x0020_Unterlagen".</summary>
    public required string UrlField { get; init; }

    /// <summary>The list item title field; „Title“ for the generic one, e.g. "Überschrift" elsewhere.</summary>
    public string TitleField { get; init; } = DefaultTitleField;

    /// <summary>Extra CAML filter merged with And in each request; empty means none.</summary>
    public string ExtraCaml { get; init; } = "";

    /// <summary>Entered name used for Explorer and alerts; empty falls back to <see cref="List"/>.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>What the configuring user may do; the engine check stays decisive.</summary>
    public AccessMode AccessMode { get; init; }

    /// <summary>The refresh interval in minutes, user choice during setup; default 60.</summary>
    public int RefreshMinutes { get; init; } = DefaultRefreshMinutes;

    /// <summary>The board area, plus the „assigned by“ policy source when one finished the setup.</summary>
    public string Source { get; init; } = "";

    /// <summary>The list display name, or the list title when none is set.</summary>
    public string Label => string.IsNullOrWhiteSpace(DisplayName) ? List : DisplayName;

    /// <summary>
    /// Everything a monitoring object must mirror: a changed letter, site, list, person, URL or title field,
    /// extra filter, display name, access mode or interval changes the fingerprint and forces the object reset.
    /// </summary>
    public string Fingerprint =>
        string.Join("|", Letter, SiteUrl, List, PersonField, UrlField, TitleField,
            ExtraCaml, DisplayName, AccessMode, RefreshMinutes);
}
