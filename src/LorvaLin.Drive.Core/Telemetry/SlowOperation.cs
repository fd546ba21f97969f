/*
 * Describes one slow operation through its timing, per-step breakdown and optional lock holder,
 * and builds a readable German summary of it. The cause and the unmeasured time are computed once,
 * at construction, by SlowOperations.CauseOf and then reused by Cause, UnmeasuredMs and StepsText.
 */
namespace LorvaLin.Drive.Core.Telemetry;

public sealed record SlowOperation(
    DateTime TimeUtc,
    Guid CorrelationId,
    Step Operation,
    char Drive,
    double TotalMs,
    long Size,
    IReadOnlyList<StepTime> Steps,
    string? Path)
{
    private readonly (string Cause, double UnmeasuredMs) _analysis =
        (SlowOperations.CauseOf(Steps, TotalMs, out var unmeasured), unmeasured);

    public string OperationText => SlowOperations.Text(Operation);
    public string Cause => _analysis.Cause;
    public double UnmeasuredMs => _analysis.UnmeasuredMs;

    /// <summary>Halter der Sperre, auf die der Vorgang gewartet hat.</summary>
    public Steps.HoldInfo? Holder { get; init; }

    /// <summary>
    /// Adds holder details only when the cause is lock.wait. Without a Holder, it prints a fixed
    /// note instead, and the journal share appears only when it is above zero.
    /// </summary>
    private string HolderText => Cause != "lock.wait" ? ""
        : Holder is not { } h ? " (Halter unbekannt: keine einzelne Haltezeit über 1 ms)"
        : $" (Halter {h.Holder}, {SlowOperations.Format(h.Ms)} gehalten"
          + (h.JournalMs > 0 ? $", davon sqlite.journal {SlowOperations.Format(h.JournalMs)}" : "")
          + ")";

    /// <summary>
    /// Joins the cause with each step's time, adds a repeat count only for steps seen more than
    /// once, and always ends with the unmeasured remainder.
    /// </summary>
    public string StepsText =>
        "Ursache " + Cause + HolderText
        + " · " + string.Join(" · ", Steps.Select(s => s.Step + " " + SlowOperations.Format(s.Ms) + (s.Count > 1 ? $" ({s.Count}×)" : ""))
            .Append("nicht gemessen " + SlowOperations.Format(UnmeasuredMs)));
}
