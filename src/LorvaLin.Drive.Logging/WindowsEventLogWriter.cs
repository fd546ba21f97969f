/*
 * Writes a message to the Windows event log under a fixed source, mapping the log severity to an
 * event entry type and appending host, session and version details.
 */
using System.Diagnostics;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.Logging;

public sealed class WindowsEventLogWriter : IEventLogWriter
{
    public void Write(int eventId, LogSeverity severity, string message)
    {
        try
        {
            // Critical and Error become Error, Warning stays Warning, and every other severity is
            // written as Information.
            var entryType = severity switch
            {
                LogSeverity.Critical or LogSeverity.Error => EventLogEntryType.Error,
                LogSeverity.Warning => EventLogEntryType.Warning,
                _ => EventLogEntryType.Information
            };
            var full = $"{EventText.Clean(message)}\r\n\r\nHost {Environment.MachineName}, Sitzung {Process.GetCurrentProcess().SessionId}, Version {ProductInfo.Version}";
            EventLog.WriteEntry("LorvaLin.Drive", full, entryType, eventId);
        }
        catch
        {
            // Event Log errors must not reach the caller.
        }
    }
}
