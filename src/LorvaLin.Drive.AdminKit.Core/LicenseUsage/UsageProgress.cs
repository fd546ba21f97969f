namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// Fortschritt einer Abfrage: Seite, Einträge und Meldung.
public sealed record UsageProgress(int Page, int Entries, string? Message);
