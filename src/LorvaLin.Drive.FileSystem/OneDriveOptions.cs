using LorvaLin.Drive.Core.Configuration;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Was die OneDrive-Eintragung braucht: Einstellungen, ein möglicher Sperrgrund und eine
/// mögliche Warnung zum Sync-Client.
/// </summary>
public sealed record OneDriveOptions(
    OneDriveSettings Settings,
    string? BlockedReason = null,
    bool BlockedIsError = false,
    string? SyncClientWarning = null,
    Guid? CorrelationId = null)
{
    public const string ShareLabel = "OneDrive";

    public const string NotProvisionedMessage = "Ihr OneDrive ist noch nicht eingerichtet. Bitte einmal OneDrive im Browser öffnen.";
    public const string SyncClientWarningText =
        "Der OneDrive-Client synchronisiert dieselben Dateien. Bitte nur einen Weg zum Bearbeiten verwenden.";

    /// <summary>Abstand für die erneute Prüfung der Sitzung.</summary>
    public static readonly TimeSpan NotProvisionedRetry = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Reine Entscheidung: eine Sperre aus den Laufwerksregeln ist ein Fehler, ein eingerichteter
    /// Sync-Client führt je nach Richtlinie zu einer Sperre ohne Fehler oder zu einer reinen Warnung.
    /// </summary>
    public static OneDriveOptions Plan(
        OneDriveSettings settings,
        IReadOnlyList<DriveMapping> drives,
        TeamsSettings teams,
        bool syncClientConfigured,
        Guid? correlationId = null)
    {
        var plan = PlanCore(settings, drives, teams, syncClientConfigured);
        return plan with { CorrelationId = correlationId };
    }

    private static OneDriveOptions PlanCore(
        OneDriveSettings settings,
        IReadOnlyList<DriveMapping> drives,
        TeamsSettings teams,
        bool syncClientConfigured)
    {
        var blocked = DriveLetterRules.OneDriveBlocked(drives, teams, settings);
        if (blocked is not null) return new OneDriveOptions(settings, BlockedReason: blocked, BlockedIsError: true);
        if (!syncClientConfigured || settings.SyncClientMode == SyncClientMode.Ignore) return new OneDriveOptions(settings);
        if (settings.SyncClientMode == SyncClientMode.DoNotMount)
            return new OneDriveOptions(settings, BlockedReason:
                "Der OneDrive-Client ist in dieser Sitzung für dasselbe Konto eingerichtet. Laut Richtlinie "
                + "wird das OneDrive-Laufwerk deshalb nicht eingebunden; bitte den OneDrive-Ordner verwenden.");
        return new OneDriveOptions(settings, SyncClientWarning: SyncClientWarningText);
    }

    public DriveMapping ToMapping() => new()
    {
        Slot = 0,
        Letter = Settings.Letter,
        Url = "/me/drive",
        DisplayName = null,
        AccessMode = Settings.AccessMode,
        Source = string.Join(", ", Settings.Sources.Values.Distinct().Where(s => s != "Standard"))
    };
}
