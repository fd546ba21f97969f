using System;
using System.Collections.Generic;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Ergebnis eines Sichtbarkeits-/Verzeichnis-Refreshs einer Mountquelle — strukturiert, sodass Tray/GUI
/// Benachrichtigungen ableiten können: Abgleich berichtet ihr Ergebnis als <see cref="RefreshOutcome"/>
/// statt nur einer Laufzahl. Vorhandene Rückgaben (Baum-Snapshot, Counts) bleiben unverändert; das ist
/// reine Zusatzsemantik.
/// </summary>
public sealed record RefreshOutcome
{
    /// <summary>True bei abgeschlossenem, gültigem Refresh; false bei Übergehen/Fehler/Wartung — dann
    /// wird NICHTS entfernt.</summary>
    public required bool Success { get; init; }

    /// <summary>Kurzer Grund, falls der Refresh übergangen wurde
    /// (z. B. „bereits laufend", „mitten im Dateiöffnen").</summary>
    public string? Skipped { get; init; }

    /// <summary>Fehlermeldung, falls der Lauf abbrach (Backend nicht erreichbar, Sitzung abgelaufen …).</summary>
    public string? Error { get; init; }

    /// <summary>
    /// The lists default to empty arrays, so any list left out of the initializer counts as zero in
    /// Summary.
    /// </summary>
    public IReadOnlyList<string> Added { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Renamed { get; init; } = Array.Empty<string>();

    /// <summary>Umbenennungen, die (noch) NICHT auf den Pfad umgesetzt wurden; die technische
    /// Pfadidentität bleibt.</summary>
    public IReadOnlyList<string> RenameDeferred { get; init; } = Array.Empty<string>();

    /// <summary>Membership-Endung erkannt → vorgemerkt, noch nicht entfernt (Schonfrist).</summary>
    public IReadOnlyList<string> Marked { get; init; } = Array.Empty<string>();

    /// <summary>Nach Ablauf der Schonfrist weiterhin ausgeblendet → tatsächlich entfernt.</summary>
    public IReadOnlyList<string> Removed { get; init; } = Array.Empty<string>();

    /// <summary>Entfernung wegen geöffneter Datei bzw. ausstehender Änderungen zurückgestellt.</summary>
    public IReadOnlyList<string> Deferred { get; init; } = Array.Empty<string>();

    /// <summary>Ordner zur Entfernung vorgemerkt, aber durch die Plausibilitätsbremse zurückgehalten.</summary>
    public IReadOnlyList<string> BlockedByBrake { get; init; } = Array.Empty<string>();

    /// <summary>Dauer des Laufs in Millisekunden.</summary>
    public long DurationMs { get; init; }

    /// <summary>Kurze, deutsche Zusammenfassung für Tooltip/Benachrichtigung.</summary>
    public string Summary()
    {
        // Skipped is checked first, so a skipped run reports only its reason, even when Success is
        // true or Error is set.
        if (Skipped is not null) return Skipped;
        // A failed run always ends with the note that nothing was removed, whatever the lists
        // hold.
        if (!Success) return "Aktualisierung fehlgeschlagen" + (Error is not null ? ": " + Error : "") + ". Es wurde nichts entfernt.";
        var parts = new List<string>();
        if (Added.Count > 0) parts.Add($"{Added.Count} neu");
        if (Renamed.Count > 0) parts.Add($"{Renamed.Count} umbenannt");
        if (Removed.Count > 0) parts.Add($"{Removed.Count} entfernt");
        if (Marked.Count > 0) parts.Add($"{Marked.Count} zur Entfernung vorgemerkt");
        // Deferred and RenameDeferred share one figure; for example, 2 deferred removals and 1
        // deferred rename give "3 zurückgestellt".
        if (Deferred.Count + RenameDeferred.Count > 0) parts.Add($"{Deferred.Count + RenameDeferred.Count} zurückgestellt (Datei geöffnet bzw. Änderungen ausstehend)");
        if (BlockedByBrake.Count > 0) parts.Add($"Entfernen von {BlockedByBrake.Count} Ordnern durch die Plausibilitätsbremse verhindert");
        // With all lists empty this returns "Aktualisiert, keine Änderungen."; otherwise the parts
        // keep the fixed order above, e.g. "Aktualisiert: 2 neu, 1 entfernt."
        return parts.Count == 0 ? "Aktualisiert, keine Änderungen." : "Aktualisiert: " + string.Join(", ", parts) + ".";
    }
}
