/*
 * Classifies why an item is stuck and maps each class to German display text. Other has no case of
 * its own and falls to the default text, as does any undefined value cast to the enum.
 */
namespace LorvaLin.Drive.Core.Admin;

public enum StuckReason
{
    PermissionMissing,
    InvalidName,
    FileTypeBlocked,
    Quota,
    SiteGone,
    OtherHost,
    TooLarge,
    MissingContent,
    Locked,
    Other,
    /// <summary>
    /// This member is declared after Other, so its value is 10 while Other is 9. Inserting members
    /// above it would change both numbers.
    /// </summary>
    ContentUnreachable,
}

public static class StuckReasons
{
    public static string Text(StuckReason r) => r switch
    {
        StuckReason.PermissionMissing => "Berechtigung fehlt",
        StuckReason.InvalidName => "Ungültiger Name",
        StuckReason.FileTypeBlocked => "Dateityp blockiert",
        StuckReason.Quota => "Speicherkontingent erschöpft",
        StuckReason.SiteGone => "Website bzw. Ziel nicht mehr vorhanden",
        StuckReason.OtherHost => "Inhalt auf anderem Host",
        StuckReason.TooLarge => "Datei zu groß",
        StuckReason.MissingContent => "Inhalt fehlt",
        StuckReason.Locked => "Datei in SharePoint gesperrt bzw. ausgecheckt",
        StuckReason.ContentUnreachable => "Inhalt nicht erreichbar",
        _ => "Sonstiger Fehler",
    };
}
