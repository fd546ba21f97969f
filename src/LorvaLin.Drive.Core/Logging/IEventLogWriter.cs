/*
 * Defines a writer that takes an event ID, a severity and a message, plus the ID constants for it.
 * IDs are grouped by hundreds: 1000s agent lifecycle, 1100s license and driver, 1200s
 * configuration, 1300s authentication, 1400s mounting, 1500 versioning, 1600 throttling, 1800s
 * updates, 1900 unexpected errors. Within the mount range, each drive source has its own tens
 * block, where the first ID is the failure and the second the letter conflict.
 */
namespace LorvaLin.Drive.Core.Logging;

public interface IEventLogWriter
{
    void Write(int eventId, LogSeverity severity, string message);
}

public static class EventIds
{
    public const int AgentStarted = 1000;
    public const int AgentStopped = 1001;
    public const int AgentCrashed = 1002;
    public const int SessionReadOnly = 1003;
    public const int SessionWriteResumed = 1004;
    public const int WriteLockUnavailable = 1005;

    // Betrieb
    public const int LicenseMissing = 1100;
    /// <summary>
    /// Shares the 1100 block with LicenseMissing.
    /// </summary>
    public const int DriverMissing = 1101;
    public const int ConfigurationError = 1200;
    public const int NoDrivesConfigured = 1201;
    public const int AuthenticationFailed = 1300;
    public const int InteractiveLoginRequired = 1301;
    public const int MountFailed = 1400;
    public const int LetterConflict = 1401;
    public const int AccessDenied = 1402;
    public const int TargetNotFound = 1403;
    public const int TeamsAutomationFailed = 1410;
    public const int TeamsLetterConflict = 1411;
    public const int OneDriveNotProvisioned = 1420;
    public const int OneDriveSyncClient = 1421;
    public const int OneDriveNotMounted = 1422;
    public const int OneDriveLetterConflict = 1423;
    public const int SiteSearchFailed = 1430;
    public const int SiteSearchLetterConflict = 1431;
    public const int ListSourceFailed = 1440;
    public const int ListSourceLetterConflict = 1441;
    public const int VersioningDisabled = 1500;
    public const int ThrottlingPersistent = 1600;

    public const int UpdateStopRequested = 1800;

    public const int UpdateStartSkipped = 1801;
    /// <summary>
    /// This ID sits among the update IDs, but its value 1010 places it in the agent lifecycle
    /// range.
    /// </summary>
    public const int TrayRestartGaveUp = 1010;

    // Sonstiges
    public const int UnexpectedError = 1900;
}
