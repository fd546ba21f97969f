/*
 * Declares a disposable transfer handle, returned by Begin, that reports progress and completion.
 */
namespace LorvaLin.Drive.FileSystem;

public interface ITransfer : IDisposable
{
    void Report(long done);
    void Complete();
}

public interface ITransferMonitor
{
    ITransfer Begin(string path, string drive, bool upload, long size);
}
