/*
 * Six consecutive write event ids from 1700 to 1705; as constants, their values are compiled into
 * callers.
 */
namespace LorvaLin.Drive.FileSystem.Write;

public static class WriteEventIds
{
    public const int BackedUp = 1700;
    public const int Conflict = 1701;
    public const int FileDatabaseWarning = 1702;
    public const int FileDatabaseBlocked = 1703;
    public const int UploadFailing = 1704;
    public const int TargetChange = 1705;
}
