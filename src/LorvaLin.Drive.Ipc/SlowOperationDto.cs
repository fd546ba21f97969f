namespace LorvaLin.Drive.Ipc;

/// <summary>
/// Eintrag der Liste langsamer Einzeloperationen: Zeitpunkt, Operation, Laufwerk, Gesamtdauer, Größe, Schritte, Korrelations-Id und Pfad.
/// </summary>
public sealed record SlowOperationDto(DateTime TimeUtc, string Operation, string Drive, double TotalMs, long Size, string Steps, Guid CorrelationId, string? Path = null);
