namespace LorvaLin.Drive.FileSystem.Capacity;

/// <summary>
/// Feste Kennzahlen des Speicher-Budgets: vollständig bestimmt durch Regelwerk und
/// Volumen, ohne Clock-Zugriff, damit Tests exakte Werte erhalten.
/// </summary>
public sealed record CapacitySettings
{
    /// <summary>
    /// Absoluter Cache-Deckel in Bytes. Vorrang vor dem Prozent-Ansatz.
    /// </summary>
    public long BudgetBytes { get; init; } = 50L * Gib;

    /// <summary>
    /// Auf dem Volumen unangetastet zu lassende Reserve. Grundregel: nie über dieses
    /// Minimum hinaus schreiben, egal welche Marken greifen.
    /// </summary>
    public long ReserveBytes { get; init; } = 20L * Gib;

    /// <summary>Zusätzlicher Deckel für ungesendete Bytes im Cache (0 = ohne).</summary>
    public long MaxUnsentBytes { get; init; }

    /// <summary>Bremse ein ab dieser Cache-Belegung …</summary>
    public double BrakeHigh { get; init; } = 0.80;

    /// <summary>… löse sie erst nach dem Rückgang auf diese Belegung (Hysterese).</summary>
    public double BrakeLow { get; init; } = 0.60;

    /// <summary>Größte künstliche Verzögerung je Schreibvorgang bei voll geschlossener Bremse.</summary>
    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Massenkopie-Regelung.</summary>
    public MassCopyMode MassCopy { get; init; } = MassCopyMode.Notice;

    /// <summary>Für „Massenkopie erkannt": übertragene Bytes im Zeitfenster.</summary>
    public long MassCopyBytes { get; init; } = 20L * Gib;

    /// <summary>Für „Massenkopie erkannt": angelegte Dateien im Zeitfenster.</summary>
    public int MassCopyFiles { get; init; } = 10_000;

    /// <summary>Gleitendes Zeitfenster der Massenkopie-Erkennung.</summary>
    public TimeSpan MassCopyWindow { get; init; } = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Gültige obere Grenze für ungesendete Bytes: der kleinere Wert aus Cache-Budget
    /// und optionalem <see cref="MaxUnsentBytes"/>-Deckel.
    /// </summary>
    public long UnsentLimit => MaxUnsentBytes > 0 ? Math.Min(MaxUnsentBytes, BudgetBytes) : BudgetBytes;

    /// <summary>
    /// Setzt die Angaben der Cache-Richtlinie (0 = Prozent-/Mindest-Ansatz) und die
    /// Speicher-Richtlinie in das Budget um. Reine Abbildung, kein Clock-Zugriff.
    /// </summary>
    public static CapacitySettings From(
        int budgetGB,
        int budgetPercent,
        int reservePercent,
        int reserveMinGB,
        int maxUnsentGB,
        int brakeHigh,
        int brakeLow,
        int massCopyMode,
        int massCopyGB,
        int massCopyFiles,
        int massCopyMinutes,
        long volumeTotalBytes)
    {
        var budget = budgetGB > 0
            ? budgetGB * Gib
            : volumeTotalBytes * (long)Math.Clamp(budgetPercent, 1, 100) / 100;

        // Marken konsistent halten: obere 10 bis 99 %, untere 5 bis 98 %, untere stets
        // mindestens 5 Punkte unter der oberen.
        double high = Math.Clamp(brakeHigh, 10, 99) / 100.0;
        double low = Math.Min(Math.Clamp(brakeLow, 5, 98) / 100.0, high - 0.05);

        return new CapacitySettings
        {
            BudgetBytes = Math.Max(budget, Gib),
            ReserveBytes = Math.Max(volumeTotalBytes * (long)Math.Clamp(reservePercent, 0, 90) / 100,
                                    (long)reserveMinGB * Gib),
            MaxUnsentBytes = (long)maxUnsentGB * Gib,
            BrakeHigh = high,
            BrakeLow = low,
            MassCopy = (MassCopyMode)Math.Clamp(massCopyMode, 0, 2),
            MassCopyBytes = Math.Max(1, massCopyGB) * Gib,
            MassCopyFiles = Math.Max(1, massCopyFiles),
            MassCopyWindow = TimeSpan.FromMinutes(Math.Clamp(massCopyMinutes, 1, 1440)),
        };
    }

    private const long Gib = 1024L * 1024 * 1024;
}
