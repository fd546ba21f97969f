namespace LorvaLin.Drive.Core.Licensing;

/// <summary>Liefert den Lizenzstand für einen Benutzerkontext.</summary>
public interface ILicenseService
{
    /// <summary>
    /// Aktueller Lizenzstand für das Konto.
    /// </summary>
    LicenseState Current(LicenseSubject subject);

    /// <summary>Prüft die Berechtigung für ein Feature im Kontext des Benutzers.</summary>
    bool Has(LicenseSubject subject, Feature feature) =>
        Current(subject).Has(feature, DateTimeOffset.UtcNow);

    /// <summary>Neue Anbindungen und neue Änderungen für den Benutzer aus seinem Lizenzstand.</summary>
    LicensePermissions Permissions(LicenseSubject subject) => LicensePermissions.For(Current(subject));
}
