using System.Runtime;
using System.Text.Json;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

// Rückgabecodes des Werkzeugs „Ermitteln“.
public static class LicenseUsageExit
{
    /// <summary>
    /// RunAsync returns these values as its result. 1 and 9 come from a completed evaluation, not
    /// from a failure.
    /// </summary>
    public const int Ok = 0; // ausgewertet, im Rahmen
    public const int AboveSeats = 1; // ausgewertet, mehr als lizenziert
    public const int Error = 2; // Fehler beim Lauf
    public const int Login = 4; // Anmeldung fehlgeschlagen bzw. unbeaufsichtigt ohne Zertifikat
    public const int Disabled = 5; // durch Richtlinie abgeschaltet
    public const int NoticeNotConfirmed = 6; // Mitbestimmungs-Hinweis nicht bestätigt
    public const int NoPremium = 7; // keine Premium-Lizenz für die Anmeldeprotokolle
    public const int Permission = 8; // Zustimmung oder Rolle fehlt
    public const int NoHits = 9; // Auswertung möglich, aber keine Anmeldung gefunden
    public const int WorkspaceUnreachable = 10; // Log-Analytics-Arbeitsbereich nicht erreichbar

    /// <summary>
    /// Several kinds share a code: consent and role both give 8, and login and certificate both
    /// give 4. Any kind not listed maps to 2.
    /// </summary>
    public static int For(LicenseUsageErrorKind kind) => kind switch
    {
        LicenseUsageErrorKind.Disabled => Disabled,
        LicenseUsageErrorKind.NoticeNotConfirmed => NoticeNotConfirmed,
        LicenseUsageErrorKind.NoPremiumLicense => NoPremium,
        LicenseUsageErrorKind.MissingConsent or LicenseUsageErrorKind.MissingRole => Permission,
        LicenseUsageErrorKind.Login or LicenseUsageErrorKind.Certificate => Login,
        LicenseUsageErrorKind.WorkspaceUnreachable => WorkspaceUnreachable,
        _ => Error,
    };
}
