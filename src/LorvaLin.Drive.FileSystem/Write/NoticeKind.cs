/*
 * Enumerates nine notice kinds with explicit values; Info, value zero, is the default.
 */
namespace LorvaLin.Drive.FileSystem.Write;

public enum NoticeKind
{
    Info = 0,
    Conflict = 1,
    Backup = 2,
    FileDatabase = 3,
    UploadProblem = 4,
    TargetChange = 5,
    OneDrive = 6,
    License = 7,
    RootRecovered = 8,
}
