using System;

namespace LorvaLin.Drive.Core.Remote;

public sealed record UploadRequest(
    string DriveId,
    string? ItemId,
    string ParentId,
    string Name,
    long Length,
    string? IfMatch = null);

public interface IUploadSessionStore
{
    /// <summary>Die noch valide Upload-Session-URL, falls eine überlebt hat.</summary>
    string? SessionUrl { get; }

    /// <summary>Speichert die frisch vergebene Session-URL.</summary>
    void Save(string sessionUrl);

    /// <summary>Das Ziel bestätigt den Empfang bis zu diesem Byteoffset.</summary>
    void Confirmed(long offset) { }

    bool AbortRequested => false;
}

/// <summary>Der Upload wurde abgebrochen, bevor ein Element entstand.</summary>
public sealed class UploadAbortedException : Exception
{
    public UploadAbortedException()
        : base("Upload abgebrochen, bevor ein Element entstand.")
    {
    }
}

/// <summary>
/// Die Upload-Session ist verfallen; der Upload beginnt beim nächsten
/// Versuch von vorn.
/// </summary>
public sealed class UploadSessionExpiredException : Exception
{
    public UploadSessionExpiredException()
        : base("Die Upload-Session ist verfallen; der Upload beginnt beim nächsten Versuch von vorn.")
    {
    }
}

/// <summary>Eine nur im Speicher gehaltene Session.</summary>
public sealed class TransientUploadSession : IUploadSessionStore
{
    public string? SessionUrl { get; private set; }

    public void Save(string sessionUrl) => SessionUrl = sessionUrl;
}
