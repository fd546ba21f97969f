/*
 * Declares the data shared by upload code: the upload target, a store for the session URL and
 * confirmed progress, and exceptions for an expired session, an abort and a failed HTTP response.
 */
namespace ELNERIA.Transfer;

/// <summary>Ziel-Beschreibung (Element-ID oder übergeordnet + Dateiname).</summary>
public sealed record UploadTarget(string DriveId, string? ParentId, string Name,
    string? ItemId = null, string? IfMatch = null);

/// <summary>Speicher für den Wiederaufnahme-Stand eines Uploads.</summary>
public interface IResumeStore
{
    string? SessionUrl { get; }
    bool AbortRequested { get; }
    void Save(string sessionUrl);
    /// <summary>
    /// The default body is a no-op, so implementations need not track confirmed offsets.
    /// </summary>
    void Confirmed(long offset) { }
}

public sealed class UploadSessionExpiredException : Exception
{
    public UploadSessionExpiredException() : base("Die Upload-Session ist abgelaufen.") { }
}

public sealed class UploadAbortedException : Exception
{
    public UploadAbortedException() : base("Der Upload wurde abgebrochen.") { }
}

/// <summary>Nicht erfolgreiche HTTP-Antwort beim Transfer.</summary>
public sealed class TransferHttpException : Exception
{
    /// <summary>
    /// Keeps the numeric HTTP status alongside the message.
    /// </summary>
    public TransferHttpException(int statusCode, string message) : base(message) => StatusCode = statusCode;
    public int StatusCode { get; }
}
