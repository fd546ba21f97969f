namespace ELNERIA.Licensing;

/// <summary>
/// Co-Terminität (Modell „Subscription“): eine nachgekaufte Lizenz fällt anteilig auf das
/// bestehende Ende des Maintenance — also zu gleichen Konditionen. Die Beträge sind
/// ORIENTIERUNG (Spec §Co-Terminität): von/An (Fakturierbarkeit) ist freie Vertragsregelung im
/// Signing-Service (Spec §2).
/// </summary>
public static class Cotermination
{
    private const decimal DaysPerYear = 365m;

    /// <summary>Anteiliger Maintenance-Betrag in Währungseinheiten (auf 2 Stellen gerundet, Mittelwerte von null weg).</summary>
    public static decimal ProRataMaintenance(decimal price, decimal maintenanceRatePercent, int remainingDays)
    {
        if (price < 0) throw new ArgumentOutOfRangeException(nameof(price));
        if (maintenanceRatePercent < 0) throw new ArgumentOutOfRangeException(nameof(maintenanceRatePercent));
        if (remainingDays <= 0) return 0m;
        return decimal.Round(price * maintenanceRatePercent / 100m * remainingDays / DaysPerYear,
            2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Restlaufzeit der Wartung in Tagen ab einem Datum (nach Ablauf ⇒ 0).</summary>
    public static int RemainingDays(DateOnly from, DateOnly maintenanceEnd) =>
        Math.Max(0, maintenanceEnd.DayNumber - from.DayNumber);
}
