/*
 * Contract for writing activity log entries, setting the UPN, and toggling debug output.
 */
namespace LorvaLin.Drive.Core.Logging;

public interface IActivityLog
{
    void Write(LogEntry entry);

    void SetUpn(string upn);

    bool DebugEnabled { get; set; }
}
