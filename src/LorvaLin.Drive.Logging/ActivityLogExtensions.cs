/*
 * Shorthand extension methods that build a LogEntry with a fixed severity and result text and pass
 * it to IActivityLog.Write.
 */
using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.Logging;

public static class ActivityLogExtensions
{
    /// <summary>
    /// The Result text is fixed per method (OK here, and fixed words in Warn and Error), so callers
    /// cannot set it through these helpers.
    /// </summary>
    public static void Info(this IActivityLog log, LogCategory category, string operation, string message, Guid? correlationId = null, string? driveLetter = null)
        => log.Write(new LogEntry { Category = category, Severity = LogSeverity.Info, Operation = operation, Message = message, Result = "OK", CorrelationId = correlationId, DriveLetter = driveLetter });

    public static void Warn(this IActivityLog log, LogCategory category, string operation, string message, Guid? correlationId = null, string? driveLetter = null)
        => log.Write(new LogEntry { Category = category, Severity = LogSeverity.Warning, Operation = operation, Message = message, Result = "Warnung", CorrelationId = correlationId, DriveLetter = driveLetter });

    /// <summary>
    /// Only the exception's type name and message are kept, as ErrorCode and ErrorText; when ex is
    /// null both stay null, and the stack trace is not recorded.
    /// </summary>
    public static void Error(this IActivityLog log, LogCategory category, string operation, string message, Exception? ex = null, Guid? correlationId = null, string? driveLetter = null)
        => log.Write(new LogEntry { Category = category, Severity = LogSeverity.Error, Operation = operation, Message = message, Result = "Fehler",
            ErrorCode = ex?.GetType().Name, ErrorText = ex?.Message, CorrelationId = correlationId, DriveLetter = driveLetter });
}
