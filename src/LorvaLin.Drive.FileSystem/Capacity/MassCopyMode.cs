/*
 * Enumerates three mass-copy modes with explicit values; Off, value zero, is the default.
 */
namespace LorvaLin.Drive.FileSystem.Capacity;

public enum MassCopyMode
{
    Off = 0,
    Notice = 1,
    Limit = 2,
}
