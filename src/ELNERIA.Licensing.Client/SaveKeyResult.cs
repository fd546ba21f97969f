namespace ELNERIA.Licensing.Client;

/// <summary>Das Ergebnis von <see cref="LicenseService.SaveKey"/>: gespeichert ja/nein, Meldung und Prüfergebnis.</summary>
public sealed record SaveKeyResult(bool Success, string Message, LicenseStatus Status);
