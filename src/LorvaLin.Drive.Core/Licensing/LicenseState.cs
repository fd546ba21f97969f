using System.Linq;

namespace LorvaLin.Drive.Core.Licensing;

/// <summary>Lizenzstatus.</summary>
public enum LicenseStatus
{
    /// <summary>Pilotbetrieb ohne Lizenzdatei: alle Funktionen freigeschaltet.</summary>
    Pilot = 0,
    /// <summary>Eine gültige Lizenz liegt vor.</summary>
    Valid = 1,
    /// <summary>Keine Lizenz installiert.</summary>
    Missing = 2,
    /// <summary>Die Lizenz ist abgelaufen.</summary>
    Expired = 3,
    /// <summary>Testlizenz aktiv.</summary>
    Trial = 4,
    /// <summary>Der Testzeitraum ist abgelaufen.</summary>
    TrialExpired = 5,
    /// <summary>Die Lizenz läuft bald ab; der volle Betrieb geht noch weiter.</summary>
    Notice = 6,
    /// <summary>Die Lizenz ist abgelaufen; die Schonfrist läuft.</summary>
    Grace = 7,
    /// <summary>Die Lizenz gilt für einen anderen Mandanten.</summary>
    WrongTenant = 8,
    /// <summary>Die Lizenz ist nicht lesbar, beschädigt oder ein anderes Produkt.</summary>
    Invalid = 9,
    /// <summary>Die Systemzeit wurde zurückgestellt.</summary>
    ClockTampered = 10,
    /// <summary>Die laufende Produktversion ist nach dem Ende der Wartung erschienen und nicht umfasst.</summary>
    BuildNotCovered = 11,
    /// <summary>Der Testzeitraum ist abgelaufen; die Schonfrist läuft noch.</summary>
    TrialGrace = 12,
    /// <summary>Mehr Benutzer als lizenziert.</summary>
    Exceeded = 13,
    /// <summary>Die Lizenz gilt für eine andere Edition.</summary>
    WrongEdition = 14
}

/// <summary>
/// Ergebnis der Lizenzprüfung.
/// </summary>
public sealed record LicenseState(
    LicenseStatus Status,
    LicenseSubject Subject,
    IReadOnlyList<FeatureFlag> Features,
    DateTimeOffset? ExpiresUtc,
    string Message)
{
    /// <summary>Verbleibende Tage bis zum Ablauf.</summary>
    public int? DaysLeft { get; init; }
    /// <summary>Ende der Schonfrist bei <see cref="LicenseStatus.Grace"/>.</summary>
    public DateTimeOffset? GraceEndsUtc { get; init; }
    /// <summary>Freigegebene Seats.</summary>
    public int? Seats { get; init; }
    /// <summary>Kennung der Lizenz.</summary>
    public Guid? LicenseId { get; init; }
    /// <summary>Revision der Lizenz.</summary>
    public int? Revision { get; init; }
    /// <summary>Kunde aus dem Schlüssel.</summary>
    public string? Customer { get; init; }
    /// <summary>Modell aus dem Schlüssel.</summary>
    public string? Model { get; init; }
    /// <summary>Woher die Lizenz stammt.</summary>
    public string? Source { get; init; }
    /// <summary>Startdatum der Testlizenz.</summary>
    public DateTimeOffset? TrialStartedUtc { get; init; }
    /// <summary>Strukturierter Grund, wenn der Schlüssel unlesbar, manipuliert oder nicht akzeptiert wird.</summary>
    public string? KeyProblem { get; init; }

    /// <summary>Ist die Funktion freigegeben?</summary>
    /// <remarks>
    /// Anbauten brauchen ein aktives Feature-Flag; alle anderen Funktionen folgen der Edition,
    /// im Pilotbetrieb sind sie alle frei.
    /// </remarks>
    public bool Has(Feature feature, DateTimeOffset now) =>
        LicenseEditions.AddOnName(feature) is { } addOn
            ? HasFeature(addOn, now)
            : Status is LicenseStatus.Pilot || LicenseEditions.Includes(Edition, feature);

    private bool HasFeature(string name, DateTimeOffset now) =>
        Features.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase) && f.IsActive(now));

    /// <summary>Die Edition der Lizenz.</summary>
    public LicenseEdition Edition { get; init; } = LicenseEdition.Full;
    /// <summary>Ignorierte Einträge.</summary>
    public IReadOnlyList<string> Ignored { get; init; } = Array.Empty<string>();

    /// <summary>Kurzbezeichnung für Anzeigen.</summary>
    public string StatusText => Status switch
    {
        LicenseStatus.Pilot => "Pilotbetrieb",
        LicenseStatus.Valid => "gültig",
        LicenseStatus.Missing => "keine Lizenz",
        LicenseStatus.Expired => "abgelaufen",
        LicenseStatus.Trial => "Testzeitraum",
        LicenseStatus.TrialExpired => "Testzeitraum abgelaufen",
        LicenseStatus.Notice => "läuft bald ab",
        LicenseStatus.Grace => "abgelaufen, Schonfrist",
        LicenseStatus.WrongTenant => "gilt nicht für diesen Tenant",
        LicenseStatus.Invalid => "ungültig",
        LicenseStatus.ClockTampered => "Systemzeit unplausibel",
        LicenseStatus.BuildNotCovered => "Version nicht von der Wartung abgedeckt",
        LicenseStatus.TrialGrace => "Testzeitraum abgelaufen, Schonfrist",
        _ => Status.ToString()
    };
}
