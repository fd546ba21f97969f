/*
 * Enumerates three tree change kinds; Added, value zero, is the default.
 */
namespace LorvaLin.Drive.FileSystem;

public enum TreeChangeKind
{
    Added = 0,
    Removed = 1,
    Modified = 2,
}
