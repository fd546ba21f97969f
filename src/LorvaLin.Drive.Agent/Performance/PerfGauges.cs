namespace LorvaLin.Drive.Agent.Performance;

/// <summary>
/// Aktueller Zustand für die veröffentlichten Leistungsindikatoren: die eingebundenen
/// Laufwerksbuchstaben, der Verbindungszustand, die Startzeit, das Cache-Verzeichnis
/// mit Warnschwelle sowie der Rückstau.
/// </summary>
public sealed record PerfGauges(
    IReadOnlyList<string> MountedLetters,
    bool Online,
    DateTime StartedUtc,
    string CacheDirectory,
    int VolumeWarningMB,
    IReadOnlyList<(string Path, long Bytes, DateTime Enqueued)> Backlog,
    TransferGauges? Transfer = null,
    CapacityGauges? Capacity = null);

/// <summary>
/// Kapazitätswerte: noch nicht zugestellte Byte, Belegung, Bremszustand,
/// abgewiesene Einträge und Massen-Kopie.
/// </summary>
public sealed record CapacityGauges(
    long UnsentBytes,
    double Occupancy,
    bool Braking,
    long Rejected,
    bool MassCopy);
