namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Einstellungen zur Erneuerung der Laufwerkseinbindungen.
/// </summary>
public sealed record MappingRefreshSettings
{
    /// <summary>Wunschabstand in Minuten; <c>0</c> deaktiviert den Timer.</summary>
    public int IntervalMinutes { get; init; } = 30;

    /// <summary>Einbindung nach NIC-/Power-/Session-Ereignissen erneuern.</summary>
    public bool EventDriven { get; init; } = true;

    /// <summary>Laufwerke zurücknehmen, deren Ziel dauerhaft nicht erreichbar ist.</summary>
    public bool AutoRemove { get; init; } = true;

    /// <summary>Manuelle Einbindungserneuerung: nie öfter als dieser Abstand.</summary>
    public static readonly TimeSpan ManualMinimum = TimeSpan.FromSeconds(30);

    /// <summary>Vom Ereignisweg nur, wenn die letzte Einbindung älter als dies ist.</summary>
    public static readonly TimeSpan EventMinimumAge = TimeSpan.FromMinutes(5);
}
