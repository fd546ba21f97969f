using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.FileSystem.Admin;

/// <summary>Ein Eintrag der Stuck-Ansicht – ein Upload, der nicht von allein geheilt ist.</summary>
public sealed record StuckUpload(
    string Scope, string Key, string DriveLetter, string DriveId, string LocalPath, string Operation, long Bytes,
    DateTime SinceUtc, int Attempts, string Error, StuckReason Reason, string Host, bool HasContent, string RemoteId)
{
    /// <summary>Der eindeutige Schlüssel des Eintrags aus Scope und Key.</summary>
    public string Id => Scope + "|" + Key;
}
