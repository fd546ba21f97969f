/*
 * Declares a probe that reports free and total byte counts for a path.
 */
namespace LorvaLin.Drive.FileSystem.Capacity;

public interface IVolumeProbe
{
    long FreeBytes(string path);
    long TotalBytes(string path);
}
