// Stand-in for the CBFS Connect driver API (namespace callback.CBFSConnect), not the vendor's code.
// The commercial package and its kernel driver are not available here, so this plain stand-in for a
// device offers exactly the members LorvaLin Drive calls (018 VirtualDrive, 015 Setup, 004 licensing):
// storage, media and mounting points are kept in memory, no driver is installed or started, and the
// callbacks are public delegate fields that a test can fire the way the driver would.
namespace callback.CBFSConnect;

/// <summary>Ein virtuelles Dateisystem ohne Treiber: Zustand nur im Speicher.</summary>
public sealed class CBFS : IDisposable
{
    private const int ErrorNotReady = 21;     // ERROR_NOT_READY
    private const int ErrorNotSupported = 50; // ERROR_NOT_SUPPORTED

    private readonly List<string> _mountingPoints = new();
    private bool _storage;
    private bool _media;

    /// <summary>Laufzeitschlüssel, den CbfsLicensing.Create setzt; ohne Treiber prüft ihn niemand.</summary>
    public string RuntimeLicense { get; set; } = "";
    public string FileSystemName { get; set; } = "";
    public int StorageType { get; set; }
    public int StorageCharacteristics { get; set; }
    public bool FireAllOpenCloseEvents { get; set; }

    public CBFSEventHandler<CBFSEventArgs>? OnMount;
    public CBFSEventHandler<CBFSEventArgs>? OnUnmount;
    public CBFSEventHandler<CBFSGetVolumeSizeEventArgs>? OnGetVolumeSize;
    public CBFSEventHandler<CBFSGetVolumeLabelEventArgs>? OnGetVolumeLabel;
    public CBFSEventHandler<CBFSEventArgs>? OnSetVolumeLabel;
    public CBFSEventHandler<CBFSGetVolumeIdEventArgs>? OnGetVolumeId;
    public CBFSEventHandler<CBFSGetFileInfoEventArgs>? OnGetFileInfo;
    public CBFSEventHandler<CBFSEnumerateDirectoryEventArgs>? OnEnumerateDirectory;
    public CBFSEventHandler<CBFSCloseDirectoryEnumerationEventArgs>? OnCloseDirectoryEnumeration;
    public CBFSEventHandler<CBFSCreateFileEventArgs>? OnCreateFile;
    public CBFSEventHandler<CBFSOpenFileEventArgs>? OnOpenFile;
    public CBFSEventHandler<CBFSCloseFileEventArgs>? OnCloseFile;
    public CBFSEventHandler<CBFSReadFileEventArgs>? OnReadFile;
    public CBFSEventHandler<CBFSWriteFileEventArgs>? OnWriteFile;
    public CBFSEventHandler<CBFSSetFileSizeEventArgs>? OnSetFileSize;
    public CBFSEventHandler<CBFSEventArgs>? OnSetAllocationSize;
    public CBFSEventHandler<CBFSFlushFileEventArgs>? OnFlushFile;
    public CBFSEventHandler<CBFSSetFileAttributesEventArgs>? OnSetFileAttributes;
    public CBFSEventHandler<CBFSCanFileBeDeletedEventArgs>? OnCanFileBeDeleted;
    public CBFSEventHandler<CBFSDeleteFileEventArgs>? OnDeleteFile;
    public CBFSEventHandler<CBFSRenameOrMoveFileEventArgs>? OnRenameOrMoveFile;
    public CBFSEventHandler<CBFSErrorEventArgs>? OnError;

    /// <summary>Ohne Treiber gibt es nichts zu prüfen oder zu laden.</summary>
    public void Initialize(string productGuid) { }

    public void CreateStorage() => _storage = true;

    public void MountMedia(int timeout)
    {
        if (!_storage)
            throw new CBFSConnectException(ErrorNotReady, "Kein Speicher angelegt.");
        _media = true;
        OnMount?.Invoke(this, new CBFSEventArgs());
    }

    public void AddMountingPoint(string mountingPoint, int flags, long authenticationId)
    {
        if (!_media)
            throw new CBFSConnectException(ErrorNotReady, "Kein Medium eingebunden.");
        _mountingPoints.Add(mountingPoint);
    }

    /// <summary>Entfernt den Einhängepunkt an <paramref name="index"/>, bei -1 den mit dem Namen.</summary>
    public void RemoveMountingPoint(int index, string mountingPoint, int flags, long authenticationId)
    {
        if (index >= 0 && index < _mountingPoints.Count)
            _mountingPoints.RemoveAt(index);
        else
            _mountingPoints.Remove(mountingPoint);
    }

    public void UnmountMedia(bool forceUnmount)
    {
        if (!_media)
            return;
        _mountingPoints.Clear();
        _media = false;
        OnUnmount?.Invoke(this, new CBFSEventArgs());
    }

    public void DeleteStorage(bool forceUnmount)
    {
        UnmountMedia(forceUnmount);
        _storage = false;
    }

    /// <summary>Ohne Treiber sieht kein Explorer das Laufwerk; die Meldung geht ins Leere.</summary>
    public void NotifyDirectoryChange(string fileName, int action, string newFileName, bool wait) { }

    /// <summary>Ohne Treiber läuft kein Zeitlimit ab.</summary>
    public void ResetTimeout(int timeout) { }

    /// <summary>Namensvergleich mit Windows-Platzhaltern (<c>*</c>, <c>?</c>, <c>*.*</c>).</summary>
    public bool FileMatchesMask(string mask, string fileName, bool caseSensitive) =>
        System.IO.Enumeration.FileSystemName.MatchesWin32Expression(mask, fileName, ignoreCase: !caseSensitive);

    // Ohne Treiber stellt dieser Prozess selbst jede Anfrage.
    public string GetOriginatorProcessName() => Environment.ProcessPath ?? "";
    public int GetOriginatorProcessId() => Environment.ProcessId;
    public string GetHandleCreatorProcessName(long handleInfo) => GetOriginatorProcessName();
    public int GetHandleCreatorProcessId(long handleInfo) => GetOriginatorProcessId();

    // Treiberverwaltung: auf diesem Rechner gibt es keinen Treiber.
    public int GetDriverStatus(string productGuid, int module) => 0; // nicht installiert
    public long GetModuleVersion(string productGuid, int module) => 0;

    public int Install(string cabFileName, string productGuid, string installationPath, int modulesToInstall, int flags) =>
        throw new CBFSConnectException(ErrorNotSupported,
            "Kein CBFS-Treiber: dieser Platzhalter kann keinen Treiber installieren.");

    /// <summary>Nichts installiert, also nichts zu entfernen und kein Neustart nötig.</summary>
    public int Uninstall(string cabFileName, string productGuid, string installationPath, int flags) => 0;

    public void Dispose() => DeleteStorage(true);
}

/// <summary>Fehler, wie ihn der Treiber meldet: Windows-Fehlercode und Text.</summary>
public sealed class CBFSConnectException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
