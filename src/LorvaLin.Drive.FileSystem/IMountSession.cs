/*
 * Declares an asynchronously disposable mount session with a start call and read-only status,
 * handle and upload figures.
 */
namespace LorvaLin.Drive.FileSystem;

public interface IMountSession : IAsyncDisposable
{
    string Letter { get; }
    string ConfigKey { get; }
    DriveStatus Status { get; }
    Task StartAsync();
    bool NeedsRetry { get; }
    int OpenHandles { get; }
    int PendingUploads { get; }
    bool WriteEnabled { get; }
}
