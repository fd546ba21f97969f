namespace LorvaLin.Drive.Core.Licensing;

/// <summary>
/// Lizenzdienst für die Pilotphase: liefert immer <see cref="LicenseStatus.Pilot"/>
/// mit den übergebenen Funktionen.
/// </summary>
public sealed class PilotLicenseService : ILicenseService
{
    readonly IReadOnlyList<FeatureFlag> _features;

    /// <summary>
    /// A null list becomes empty, so every state carries a non-null feature list.
    /// </summary>
    public PilotLicenseService(IReadOnlyList<FeatureFlag>? features = null) =>
        _features = features ?? Array.Empty<FeatureFlag>();

    /// <summary>
    /// The subject is only passed through, so every subject gets Pilot with the same features.
    /// </summary>
    public LicenseState Current(LicenseSubject subject) => new(
        LicenseStatus.Pilot,
        subject,
        _features,
        null,
        "Pilotbetrieb: alle Funktionen freigeschaltet.");
}
