namespace LorvaLin.Drive.Stresstest;

/// <summary>Einstellungen eines Laufs (lauf.json im Berichtsordner); Grundlage für --wiederholen und --fortsetzen.</summary>
internal sealed record RunInfo(
    string RunId,
    int Seed,
    string Profile,
    TimeSpan Duration,
    int Parallel,
    bool Word,
    bool Disruptions,
    string? Drive,
    string? TargetUrl,
    string? DryRunFolder,
    string WorkDir,
    string ReportDir,
    DateTime Started);
