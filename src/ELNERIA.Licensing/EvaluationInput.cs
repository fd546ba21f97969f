using ELNERIA.Licensing.Model;

namespace ELNERIA.Licensing;

/// <summary>
/// Eingabe der zeitabhängigen Regeln. Buildjahr kommt NIE aus der Assembly-Version,
/// sondern aus dem kompilierten Konstant der App (Spec §3.1).
/// </summary>
public sealed record EvaluationInput
{
    public required LicensePayload Payload { get; init; }

    /// <summary>Erwartete Produktkennung der App; Abweichung ⇒ falsches Produkt.</summary>
    public required string ProductCode { get; init; }

    public BindingContext Binding { get; init; } = BindingContext.Empty;

    /// <summary>Systemzeit der Prüfung (UTC).</summary>
    public required DateTimeOffset Now { get; init; }

    /// <summary>Größte je akzeptierte Systemzeit (aus dem Zustandsspeicher) — Rückdatierung.</summary>
    public DateTimeOffset? LatestSeen { get; init; }

    /// <summary>Buildzeit der App aus dem kompilierten Konstant — für die Updates-Logik.</summary>
    public DateTimeOffset? BuildDate { get; init; }

    public int DefaultNoticeDays { get; init; } = LicenseRules.DefaultNoticeDays;
    public int DefaultGraceDays { get; init; } = LicenseRules.DefaultGraceDays;
}
