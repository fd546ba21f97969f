namespace LorvaLin.Drive.Stresstest;

/// <summary>Ein Messpunkt der minutenweisen Messreihe (Zeile in metriken.csv); Dauern je Vorgangstyp: Mittel und 95. Perzentil in ms.</summary>
internal sealed record MetricSample(
    DateTime Zeit,
    double OpsMin,
    double FehlerMin,
    double AgentPrivateMb,
    int AgentHandles,
    int AgentThreads,
    double AgentCpu,
    double? BacklogItems,
    double? BacklogMb,
    double? UploadsTotal,
    double? Throttled,
    double? ConflictCopies,
    Dictionary<OpType, (double Avg, double P95)> Dauern);
