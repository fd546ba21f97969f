namespace LorvaLin.Drive.Core.Licensing;

/// <summary>
/// Was ein Benutzer nach seinem Lizenzstand tun darf. Datenzugriff und das Hochladen
/// ausstehender Änderungen gehen immer; neue Laufwerke und neue Änderungen nur,
/// wenn der Status sie zulässt.
/// </summary>
public sealed record LicensePermissions(bool NewDrives, bool NewChanges, string? Notice)
{
    /// <summary>Wortlaut gegenüber dem Nutzer, wenn keine neuen Änderungen erlaubt sind.</summary>
    public const string ReadOnlyText =
        "Lizenz abgelaufen – Dateien können gelesen, aber nicht geändert werden. " +
        "Bitte wenden Sie sich an Ihre IT.";

    /// <summary>
    /// The leading space is there because this is appended directly after the sentence from
    /// BlockedText.
    /// </summary>
    const string Keeps =
        " Vorhandene Laufwerke und Daten bleiben nutzbar, ungesendete Änderungen werden hochgeladen; " +
        "neue Laufwerke werden nicht eingebunden.";

    /// <summary>
    /// This is also appended straight after BlockedText, hence the leading space; only read-only
    /// states use it.
    /// </summary>
    const string KeepsReadOnly =
        " Bereits gespeicherte, ungesendete Änderungen werden weiter hochgeladen; " +
        "neue Laufwerke werden nicht eingebunden.";

    /// <summary>Der noch vorhandene Bestand bleibt zugänglich und synchronisierbar.</summary>
    public bool DataAccess => true;
    /// <summary>Ausstehende Änderungen dürfen hochgeladen werden.</summary>
    public bool UploadPending => true;

    /// <summary>Welche Stände neue Laufwerke zulassen.</summary>
    public static bool AllowsNewDrives(LicenseStatus status) => status switch
    {
        LicenseStatus.Pilot or LicenseStatus.Valid or LicenseStatus.Trial or
        LicenseStatus.Notice or LicenseStatus.Grace or LicenseStatus.TrialGrace => true,
        _ => false
    };

    /// <summary>Welche Stände neue Änderungen zulassen.</summary>
    public static bool AllowsNewChanges(LicenseStatus status) =>
        AllowsNewDrives(status) || status is LicenseStatus.ClockTampered or LicenseStatus.BuildNotCovered;

    /// <summary>Erlaubnisse aus einem Lizenzstand ableiten.</summary>
    public static LicensePermissions For(LicenseState state)
    {
        // Every status that allows new drives also allows new changes, so these states get full
        // rights and no notice.
        if (AllowsNewDrives(state.Status))
            return new LicensePermissions(true, true, null);

        // Expired, TrialExpired, WrongTenant, Invalid and any unlisted status end up read-only,
        // and the notice opens with ReadOnlyText.
        if (!AllowsNewChanges(state.Status))
            return new LicensePermissions(false, false,
                ReadOnlyText + " " + BlockedText(state.Status) + KeepsReadOnly);

        // Only ClockTampered and BuildNotCovered reach this point: changes continue, but no new
        // drives are mounted.
        return new LicensePermissions(false, true, BlockedText(state.Status) + Keeps);
    }

    /// <summary>
    /// Statuses without their own arm, including a missing license, get the fallback sentence.
    /// </summary>
    static string BlockedText(LicenseStatus status) => status switch
    {
        LicenseStatus.Expired => "Die Lizenz für LorvaLin.Drive ist abgelaufen.",
        LicenseStatus.TrialExpired => "Der Testzeitraum von LorvaLin.Drive und die Schonfrist sind abgelaufen.",
        LicenseStatus.WrongTenant => "Die Lizenz für LorvaLin.Drive gilt nicht für den Tenant dieses Benutzers.",
        LicenseStatus.Invalid => "Der Lizenzschlüssel für LorvaLin.Drive ist ungültig (beschädigt, verändert oder für ein anderes Produkt).",
        LicenseStatus.ClockTampered => "Die Systemzeit ist gegenüber der zuletzt gesehenen Zeit um mehr als 48 Stunden zurückgestellt; die Lizenz kann nicht geprüft werden.",
        LicenseStatus.BuildNotCovered => "Diese Version von LorvaLin.Drive ist nach dem Ende der Wartung Ihrer Lizenz erschienen.",
        _ => "Für diesen Benutzer ist keine Lizenz für LorvaLin.Drive vorhanden."
    };
}
