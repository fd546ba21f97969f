/*
 * Two placements with explicit values; ProfileWithOverflow, value zero, is the default.
 */
namespace LorvaLin.Drive.FileSystem.Write;

public enum UnsentPlacement
{
    ProfileWithOverflow = 0,
    HostOnly = 1,
}
