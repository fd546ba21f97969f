using System;
using System.Collections.Generic;

namespace ELNERIA.Transfer;

/// <summary>Wirksame Leistungsgrenzen eines Prozesses.</summary>
public sealed record TransferOptions
{
    /// <summary>
    /// 320 KiB. MaxChunkSize is exactly 192 such units, so clamping to it keeps a valid multiple.
    /// </summary>
    public const int ChunkUnit = 327_680;
    public const int MaxChunkSize = 60 * 1024 * 1024;

    /// <summary>Größter Einzeldateibereich, der die kleine Warteschlange belegt.</summary>
    public long SmallFileThreshold { get; init; } = 4L * 1024 * 1024;
    /// <summary>Byteanteil je Block; Vielfaches von 320 KiB, höchstens 60 MiB.</summary>
    public int ChunkSize { get; init; } = 10 * 1024 * 1024;
    /// <summary>Nominaler Parallelitätsrahmen der kleinen Warteschlange innerhalb dieses Prozesses; 1 bis 64.</summary>
    public int MaxSmallParallel { get; init; } = 8;
    /// <summary>Nominaler Parallelitätsrahmen der großen Warteschlange innerhalb dieses Prozesses; 1 bis 64.</summary>
    public int MaxLargeParallel { get; init; } = 2;
    /// <summary>Parallelitätsrahmen je Sitzung; 1 bis 64.</summary>
    public int MaxSessionParallel { get; init; } = 8;
    /// <summary>Plätze des serverweiten Budgets; 1 bis 64, Voreinstellung 32.</summary>
    public int MaxServerParallel { get; init; } = 32;
    /// <summary>Lokaler Anteil, solange das serverweite Budget nicht ermittelt werden kann; Voreinstellung 2.</summary>
    public int FallbackParallel { get; init; } = 2;
    /// <summary>Maximal geduldete Wartezeit auf einen freien Serverplatz; Voreinstellung 60 Sekunden.</summary>
    public TimeSpan BudgetWaitLimit { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>Gemeinsamer Upload-Grenzwert je lokalem Anwendungsprozess.</summary>
    public long UploadLimitKBps { get; init; } = 1024;
    /// <summary>Gemeinsamer Download-Grenzwert je lokalem Anwendungsprozess.</summary>
    public long DownloadLimitKBps { get; init; } = 1024;
    /// <summary>Zeitfenster für die Bandbreitengrenzen.</summary>
    public IReadOnlyList<TimeWindow> LimitWindows { get; init; } = Array.Empty<TimeWindow>();

    /// <summary>Korrigiert unzulässige Werte laufzeitsicher und meldet alle Korrekturen.</summary>
    public TransferOptions Validate(out IReadOnlyList<string> corrections)
    {
        var notes = new List<string>();
        int chunk = ChunkSize;
        if (chunk < ChunkUnit || chunk > MaxChunkSize || chunk % ChunkUnit != 0)
        {
            // Rounds down to a multiple, then clamps. For example, 1,000,000 becomes 3 × 327,680 =
            // 983,040. Zero or negative values become 327,680, and anything above 60 MiB becomes
            // 62,914,560.
            chunk = Math.Clamp((chunk / ChunkUnit) * ChunkUnit, ChunkUnit, MaxChunkSize);
            notes.Add($"Blockgröße {ChunkSize:N0} Byte ist kein Vielfaches von 320 KiB zwischen 320 KiB und 60 MiB; verwendet wird {chunk:N0} Byte.");
        }

        long small = SmallFileThreshold;
        // The upper bound equals the default, so only smaller thresholds are possible. With 0,
        // IsSmall still counts empty files as small.
        if (small is < 0 or > 4L * 1024 * 1024)
        {
            small = Math.Clamp(small, 0, 4L * 1024 * 1024);
            notes.Add($"Schwelle klein/groß {SmallFileThreshold:N0} Byte liegt außerhalb 0 bis 4 MiB; verwendet wird {small:N0} Byte.");
        }

        // Zero or negative parallelism becomes 1, so no queue or budget can be switched off this
        // way.
        int session = Clamp(MaxSessionParallel, 1, 64, "Parallelität je Sitzung", notes);
        int global = Clamp(MaxServerParallel, 1, 64, "Parallelität je Server", notes);
        int small_ = Clamp(MaxSmallParallel, 1, 64, "Parallelität kleine Dateien", notes);
        int large = Clamp(MaxLargeParallel, 1, 64, "Parallelität große Dateien", notes);
        int fallback = Clamp(FallbackParallel, 1, 64, "Fester Anteil ohne Serverbudget", notes);
        corrections = notes;
        // Returns a corrected copy and leaves this instance unchanged. Negative bandwidth limits
        // become 0 without producing a note.
        return this with { ChunkSize = chunk, SmallFileThreshold = small,
            MaxSmallParallel = small_, MaxLargeParallel = large, MaxSessionParallel = session,
            MaxServerParallel = global,
            FallbackParallel = fallback,
            UploadLimitKBps = Math.Max(0, UploadLimitKBps),
            DownloadLimitKBps = Math.Max(0, DownloadLimitKBps) };
    }

    private static int Clamp(int value, int min, int max, string what, List<string> notes)
    {
        int result = Math.Clamp(value, min, max);
        // A note is added only when the value actually changed.
        if (result != value) notes.Add($"{what} {value} liegt außerhalb {min} bis {max}; verwendet wird {result}.");
        return result;
    }

    /// <summary>Ordnet eine Dateigröße der kleinen oder großen Warteschlange zu.</summary>
    public bool IsSmall(long size) => size <= SmallFileThreshold;
}
