/*
 * Enumerates seven team entry states; Shown, value zero, is the default.
 */
namespace LorvaLin.Drive.FileSystem;

public enum TeamEntryState
{
    Shown = 0,
    Filtered = 1,
    HiddenArchived = 2,
    Error = 3,
    Duplicate = 4,
    OverLimit = 5,
    Unknown = 6,
}
