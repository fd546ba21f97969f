/*
 * Holds the fixed German texts for the notice, the disclaimer, the seat comparisons and the
 * confirmations for showing or exporting names. Callers display them as they are. HeaderLines
 * returns, in a fixed order, five of them: title, notice text, disclaimer title, disclaimer and
 * the no-legal-advice line. The command prints these before it checks the policy. Headline formats
 * the count with German digit grouping and picks the singular for a value of exactly 1; for
 * example, 1234 users over 30 days gives "Mindestens 1.234 aktive Benutzer in den letzten 30
 * Tagen", and 1 day gives "Tag".
 */
using System.Runtime;
using System.Collections.Generic;
using System.Text.Json;
using System.Globalization;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>
/// Die Texte, die vor jeder Auswertung stehen. Sie liegen in einem Baustein, damit Hinweis, Bericht, Oberfläche
/// und Ereignisprotokoll denselben Inhalt zeigen. Die Texte begrenzen, wofür sich die Zahl verwenden lässt, und
/// ersetzen keine Rechtsberatung.
/// </summary>
public static class LicenseUsageNotice
{
    /// <summary>
    /// The title is the first of the header lines that are printed before every evaluation.
    /// </summary>
    public const string Title = "Mitbestimmungspflichtig – vor dem Einsatz klären!";

    public const string Text = "Dieses Werkzeug wertet Anmeldedaten von Mitarbeiterinnen und Mitarbeitern aus den Entra-Anmeldeprotokollen aus. Auch wenn im Standard nur eine Anzahl angezeigt wird, ist es eine technische Einrichtung, die objektiv geeignet ist, Verhalten oder Leistung zu überwachen (§ 87 Abs. 1 Nr. 6 BetrVG; im öffentlichen Dienst entsprechende Regelungen des Personalvertretungsrechts). Setze es erst ein, wenn Betriebsrat oder Personalrat beteiligt und der Datenschutzbeauftragte eingebunden ist.";

    public const string DisclaimerTitle = "Orientierungswert, kein Ersatz für die Verwaltung der Named User";

    /// <summary>
    /// This disclaimer states that the count is a lower bound, because users without a sign-in in
    /// the period are not included.
    /// </summary>
    public const string Disclaimer = "Diese Zahl ist ein Orientierungswert und eine Untergrenze. Erfasst werden nur Benutzer, die sich im gewählten Zeitraum an LorvaLin.Drive angemeldet haben. Named User, die in dieser Zeit abwesend waren, etwa wegen Urlaub, Elternzeit, Krankheit oder Projektpause, fehlen in der Zählung. Die Auswertung ersetzt keine saubere Verwaltung der Named User. Maßgeblich für die Lizenzierung sind alle Personen, die LorvaLin.Drive gemäß den Lizenzbedingungen nutzen dürfen.";

    public const string NotLegalAdvice = "Hinweis, keine Rechtsberatung.";

    public const string Short = "Mitbestimmungspflichtig";

    /// <summary>
    /// This states that longer periods catch more long absences but still never all of them.
    /// </summary>
    public const string PeriodHint = "Längere Zeiträume erfassen mehr Benutzer mit langen Abwesenheiten, aber nie alle.";

    public const string HistoryHint = "Für eine lückenlose Zählung das Werkzeug mindestens alle 30 Tage laufen lassen, am besten als geplante Aufgabe.";

    /// <summary>Kopfzeile der Auswertung.</summary>
    public static string Headline(int users, int days) =>
        $"Mindestens {users.ToString("N0", CultureInfo.GetCultureInfo("de-DE"))} {(users == 1 ? "aktiver Benutzer" : "aktive Benutzer")} in den letzten {days} {(days == 1 ? "Tag" : "Tagen")}";

    /// <summary>
    /// This text and the next three are the outcomes of comparing active users with licensed seats:
    /// more users, fewer users, equal numbers, and no known seat count.
    /// </summary>
    public const string AboveSeats = "Mehr aktive Benutzer als Lizenzen: Lizenzierung prüfen";

    /// <summary>
    /// This text warns that fewer users than seats does not mean licenses are free.
    /// </summary>
    public const string BelowSeats = "Weniger aktive Benutzer als Lizenzen. Das bedeutet nicht, dass Lizenzen frei sind (siehe Hinweis).";

    public const string EqualSeats = "Genauso viele aktive Benutzer wie Lizenzen. Benutzer ohne Anmeldung im Zeitraum sind nicht erfasst (siehe Hinweis).";

    public const string NoSeats = "Keine lizenzierte Anzahl bekannt (Lizenzdatei ohne Benutzerzahl oder keine Lizenz); bitte manuell eintragen.";

    public const string ReportTitle = "Auswertung der Lizenznutzung";

    /// <summary>
    /// This is the confirmation text for showing names, because a name list makes individual usage
    /// traceable.
    /// </summary>
    public const string NamesFirstConfirmation = "Die Anzeige von Namen ist heikel. Damit lässt sich nachvollziehen, wer LorvaLin.Drive wann genutzt hat. Das ist eine Auswertung personenbezogener Daten und mitbestimmungspflichtig. Nur fortfahren, wenn es dafür eine Regelung mit Betriebsrat oder Personalrat gibt und die Anzeige für die Lizenzverwaltung erforderlich ist.";

    public const string NamesListHint = "Die Liste enthält nur Benutzer mit Anmeldung im Zeitraum. Wer fehlt, ist nicht automatisch kein Named User.";

    /// <summary>
    /// This confirmation is for exporting the name list as a CSV file that contains personal data.
    /// </summary>
    public const string NamesExportConfirmation = "Die Namensliste wird als CSV-Datei gespeichert und verlässt damit das Fenster. Die Datei enthält personenbezogene Daten; Ablage, Weitergabe und Löschung regelt Ihre Vereinbarung mit Betriebsrat oder Personalrat. Exportieren?";

    public const string NamesTypeWord = "NAMEN";

    /// <summary>
    /// The last purpose in the list is the same text as PurposeOther, so a comparison with
    /// PurposeOther matches that entry.
    /// </summary>
    public static readonly IReadOnlyList<string> NamesPurposes = ["Lizenzbereinigung", "Prüfung durch Lizenzgeber", "Sonstiges"];

    public const string PurposeOther = "Sonstiges";

    /// <summary>Zeilen, die vor jeder Auswertung stehen.</summary>
    public static IReadOnlyList<string> HeaderLines() =>
    [
        Title,
        Text,
        DisclaimerTitle,
        Disclaimer,
        NotLegalAdvice,
    ];
}
