/*
 * LogCategory values are explicitly numbered 1 to 26. LogSeverity values are unnumbered, so their
 * order from Debug (0) to Critical (4) sets their values, and inserting a level would shift every
 * later one.
 */
namespace LorvaLin.Drive.Core.Logging;

public enum LogCategory
{
    AgentLifecycle = 1,
    Configuration = 2,
    Authentication = 3,
    Mount = 4,
    TargetChange = 5,
    FileOperation = 6,
    PatternDetection = 7,
    Upload = 8,
    Download = 9,
    Conflict = 10,
    Backup = 11,
    Throttling = 12,
    Connection = 13,
    CacheEviction = 14,
    FileDatabase = 15,
    Error = 16,
    TeamsAutomation = 17,
    OneDrive = 18,
    Performance = 19,
    CollectionDrive = 20,
    LogDropped = 21,
    Journal = 22,
    Storage = 23,
    Fallback = 24,
    Library = 25,
    Versioning = 26,
}

public enum LogSeverity
{
    Debug,
    Info,
    Warning,
    Error,
    Critical
}
