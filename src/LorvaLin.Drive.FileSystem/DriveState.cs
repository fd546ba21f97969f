/*
 * Enumerates eight drive states; Pending, value zero, is the default value.
 */
namespace LorvaLin.Drive.FileSystem;

public enum DriveState
{
    Pending = 0,
    Resolving = 1,
    Syncing = 2,
    Mounted = 3,
    Offline = 4,
    Error = 5,
    Stopped = 6,
    Skipped = 7,
}
