namespace LorvaLin.Drive.Ipc;

/// <summary>
/// Drive-Performance pro Laufwerk: Durchsatz Download/Upload (MB/s über 60 s) und die Upload-Queue (Anzahl, MB, Alter des ältesten Eintrags in Sekunden).
/// AvgOpenWaitMs/ReadCacheHitRatio sind null, solange keine Messwerte vorliegen.
/// </summary>
public sealed record DrivePerformanceDto(string Letter, double DownMBps60, double UpMBps60, double? AvgOpenWaitMs, int BacklogItems, long BacklogMB, int OldestBacklogSec, double? ReadCacheHitRatio);
