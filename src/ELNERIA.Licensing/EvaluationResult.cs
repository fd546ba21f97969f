/*
 * Carries the outcome of a license evaluation: the state, the chosen binding key, and optional
 * run-out, grace-end and days-left figures.
 */
using ELNERIA.Licensing.Model;

namespace ELNERIA.Licensing;

public sealed record EvaluationResult
{
    public required LicenseState State { get; init; }

    /// <summary>Gewähltes Binding, für den Zustandsspeicher (Trial-Zeitstempel je Maschine).</summary>
    public string BindingKey { get; init; } = "";

    public DateTimeOffset? RunsOutAt { get; init; }
    public DateTimeOffset? GraceEndsAt { get; init; }
    public int? DaysLeft { get; init; }
}
