/*
 * Lists the reasons a cache root can be unusable and abstracts the file-system queries used to
 * check one: drive type, file system, removable bus, final path, existence and writability.
 */
namespace LorvaLin.Drive.Core.Storage;

public enum CacheRootProblem
{
    None,
    Network,
    Removable,
    NotNtfs,
    DriveMissing,
    NotWritable,
    Invalid,
    NotConfigured
}

public interface ICacheRootProbe
{
    System.IO.DriveType DriveType(string root);

    string FileSystem(string root);

    bool IsRemovableBus(string root);

    string FinalPath(string existingDirectory);

    bool DirectoryExists(string path);

    bool CanWrite(string directory);
}
