/*
 * Holds the German display texts for license-usage failures as constants, and builds the fallback
 * hint for counting via enterprise-application assignments. Fallback chooses among three texts in
 * a fixed order: unreadable application (null), assignment not required, then the assigned user
 * and group counts.
 */
namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// Friendly German messages for <see cref="LicenseUsageErrorKind"/>.
public static class LicenseUsageMessages
{
    public const string NoPremium = "Der Tenant hat keine Lizenz für Microsoft Entra ID P1 oder P2. Ohne diese Lizenz gibt Microsoft Graph die Anmeldeprotokolle nicht heraus („Neither tenant is B2C or tenant doesn't have premium license“); eine Zählung über die Anmeldeprotokolle ist so nicht möglich.";

    public const string MissingConsent = "Der App-Registrierung des Admin-Kits fehlt die Berechtigung bzw. die Administratorzustimmung. Nötig: Microsoft Graph AuditLog.Read.All und Directory.Read.All (delegiert) bzw. AuditLog.Read.All als Anwendungsberechtigung (unbeaufsichtigt), jeweils mit „Administratorzustimmung erteilen“; für Log Analytics zusätzlich „Log Analytics API“, Data.Read.";

    public const string MissingRole = "Dem angemeldeten Konto fehlt eine Entra-Rolle zum Lesen der Anmeldeprotokolle. Nötig ist mindestens „Berichtsleser“, „Sicherheitsleser“ oder „Globaler Leser“.";

    public const string NoHits = "Keine erfolgreichen Anmeldungen dieser App im Zeitraum gefunden. Stimmt die Client-ID? Gezählt wird die Client-ID von LorvaLin.Drive (Richtlinie „App-Registrierung“), nicht die des Admin-Kits.";

    public const string Throttled = "Der Dienst drosselt die Abfrage weiterhin (429/503). Bitte später erneut versuchen.";

    public const string WorkspaceUnreachable = "Der Log-Analytics-Arbeitsbereich ist nicht erreichbar. Stimmt die Workspace-ID? Das Konto bzw. die App braucht auf dem Arbeitsbereich die Rolle „Log Analytics-Leser“ (oder „Leser“), die App-Registrierung die Berechtigung „Log Analytics API“, Data.Read. Exportiert der Tenant die Tabellen SigninLogs und AADNonInteractiveUserSignInLogs dorthin (Entra-Diagnoseeinstellungen)?";

    public const string NoAdminKitApp = "Die App-Registrierung des Admin-Kits ist nicht eingestellt (Client-ID und Tenant-ID). Sie ist eine eigene Registrierung, nicht die von LorvaLin.Drive; Anleitung im Admin-Kit-Handbuch, Abschnitt „Lizenznutzung“.";

    public const string SameAsDriveApp = "Die Client-ID des Admin-Kits ist dieselbe wie die von LorvaLin.Drive. Die App-Registrierung von LorvaLin.Drive darf keine Berechtigungen für die Anmeldeprotokolle bekommen; bitte eine eigene Registrierung für das Admin-Kit anlegen.";

    public const string Disabled = "Durch Richtlinie deaktiviert.";

    /// Hinweis zum Fall B ohne belegbare Anmeldungen.
    public static string Fallback(AssignmentInfo? info)
    {
        // A null info is checked first, so the later branches can read its properties without a
        // null check.
        if (info is null)
            return "Die Unternehmensanwendung ließ sich nicht lesen (Rolle „Verzeichnisleser“ bzw. Application.Read.All nötig); eine Zählung ist so nicht möglich.";

        // This check comes before the counts, so when assignment is not required no numbers are
        // shown, even if Users or Groups are nonzero.
        if (!info.AssignmentRequired)
            return "Bei der Unternehmensanwendung ist „Zuweisung erforderlich“ nicht aktiv; eine Zählung ist so nicht möglich.";

        // Example: Users=12, Groups=3 gives "…: 12 (dazu 3 Gruppen, Mitglieder nicht aufgelöst).
        // Berechtigt, nicht zwingend aktiv." With Groups=0 the bracket is left out and the text
        // reads "…: 12. Berechtigt…". Members of assigned groups are not counted in Users.
        return $"Zugewiesene Benutzer an der Unternehmensanwendung von LorvaLin.Drive: {info.Users}{(info.Groups > 0 ? $" (dazu {info.Groups} Gruppen, Mitglieder nicht aufgelöst)" : "")}. Berechtigt, nicht zwingend aktiv.";
    }
}
