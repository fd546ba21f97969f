// Stand-in for the CBFS Connect driver API (namespace callback.CBFSConnect), not the vendor's code.
// The commercial package is not available here; these are the callback arguments LorvaLin Drive reads
// and writes in its handlers, so the handlers compile and a test can fire a callback as the driver would.
namespace callback.CBFSConnect;

public delegate void CBFSEventHandler<in TArgs>(object sender, TArgs e) where TArgs : CBFSEventArgs;

/// <summary>Gemeinsam für alle Callbacks: 0 oder der Windows-Fehlercode, den der Handler meldet.</summary>
public class CBFSEventArgs : EventArgs
{
    public int ResultCode { get; set; }
}

public sealed class CBFSGetVolumeSizeEventArgs : CBFSEventArgs
{
    public long TotalSectors { get; set; }
    public long AvailableSectors { get; set; }
}

public sealed class CBFSGetVolumeLabelEventArgs : CBFSEventArgs
{
    public string Buffer { get; set; } = "";
}

public sealed class CBFSGetVolumeIdEventArgs : CBFSEventArgs
{
    public int VolumeId { get; set; }
}

/// <summary>Angaben zu einer Datei, wie sie Dateiinfo und Verzeichnisaufzählung zurückgeben.</summary>
public abstract class CBFSFileEntryEventArgs : CBFSEventArgs
{
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public long AllocationSize { get; set; }
    public long Attributes { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime ChangeTime { get; set; }
    public DateTime LastAccessTime { get; set; }
    public DateTime LastWriteTime { get; set; }
}

public sealed class CBFSGetFileInfoEventArgs : CBFSFileEntryEventArgs
{
    public bool FileExists { get; set; }
}

public sealed class CBFSEnumerateDirectoryEventArgs : CBFSFileEntryEventArgs
{
    public string DirectoryName { get; set; } = "";
    public string Mask { get; set; } = "*";
    public bool Restart { get; set; }
    public IntPtr EnumerationContext { get; set; }
    public bool FileFound { get; set; }
}

public sealed class CBFSCloseDirectoryEnumerationEventArgs : CBFSEventArgs
{
    public IntPtr EnumerationContext { get; set; }
}

/// <summary>Ein Callback zu einer Datei; <c>HandleInfo</c> benennt, wo vorhanden, das Handle des Auslösers (0: keins).</summary>
public abstract class CBFSFileEventArgs : CBFSEventArgs
{
    public string FileName { get; set; } = "";
}

/// <summary>Ein Callback auf eine geöffnete Datei mit den Kontexten, die der Handler dort ablegt.</summary>
public abstract class CBFSHandleEventArgs : CBFSFileEventArgs
{
    public IntPtr FileContext { get; set; }
    public IntPtr HandleContext { get; set; }
}

public sealed class CBFSCreateFileEventArgs : CBFSHandleEventArgs
{
    public long HandleInfo { get; set; }
    public long Attributes { get; set; }
}

public sealed class CBFSOpenFileEventArgs : CBFSHandleEventArgs
{
    public long HandleInfo { get; set; }
    public int DesiredAccess { get; set; }
    public int ShareMode { get; set; }
    public int NTCreateDisposition { get; set; }
}

public sealed class CBFSCloseFileEventArgs : CBFSHandleEventArgs
{
    public bool PendingDeletion { get; set; }
}

/// <summary>Lesen in den Puffer des Treibers ab <see cref="Position"/>.</summary>
public sealed class CBFSReadFileEventArgs : CBFSHandleEventArgs
{
    public IntPtr Buffer { get; set; }
    public long Position { get; set; }
    public long BytesToRead { get; set; }
    public int BytesRead { get; set; }
}

/// <summary>Schreiben aus dem Puffer des Treibers ab <see cref="Position"/>.</summary>
public sealed class CBFSWriteFileEventArgs : CBFSHandleEventArgs
{
    public IntPtr Buffer { get; set; }
    public long Position { get; set; }
    public long BytesToWrite { get; set; }
    public int BytesWritten { get; set; }
}

public sealed class CBFSSetFileSizeEventArgs : CBFSHandleEventArgs
{
    public long Size { get; set; }
}

public sealed class CBFSFlushFileEventArgs : CBFSFileEventArgs
{
    public IntPtr FileContext { get; set; }
}

public sealed class CBFSSetFileAttributesEventArgs : CBFSFileEventArgs
{
    public long HandleInfo { get; set; }
    public long Attributes { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime LastWriteTime { get; set; }
}

public sealed class CBFSCanFileBeDeletedEventArgs : CBFSFileEventArgs
{
    public long HandleInfo { get; set; }
    public bool CanBeDeleted { get; set; }
}

public sealed class CBFSDeleteFileEventArgs : CBFSFileEventArgs
{
}

public sealed class CBFSRenameOrMoveFileEventArgs : CBFSFileEventArgs
{
    public long HandleInfo { get; set; }
    public string NewFileName { get; set; } = "";
}

public sealed class CBFSErrorEventArgs : CBFSEventArgs
{
    public int ErrorCode { get; set; }
    public string Description { get; set; } = "";
}
