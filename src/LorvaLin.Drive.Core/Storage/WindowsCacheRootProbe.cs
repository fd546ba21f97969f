using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LorvaLin.Drive.Core.Storage;

/// <summary>Fragt Datenträger und Pfade des Cache-Stammverzeichnisses bei Windows ab.</summary>
public sealed class WindowsCacheRootProbe : ICacheRootProbe
{
    private const uint FileShareReadWrite = 3;
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint IoctlStorageQueryProperty = 0x002D1400;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandleW(SafeFileHandle file, char[] path, int length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputLength,
        byte[] output, int outputLength, out int returned, nint overlapped);

    public DriveType DriveType(string root) => new DriveInfo(root).DriveType;

    public string FileSystem(string root) => new DriveInfo(root).DriveFormat;

    /// <summary>Fest eingebundene Platte an USB, FireWire oder SD (STORAGE_DEVICE_DESCRIPTOR.BusType).</summary>
    public bool IsRemovableBus(string root)
    {
        using SafeFileHandle volume = CreateFileW(@"\\.\" + root.TrimEnd('\\'), 0, FileShareReadWrite, 0, OpenExisting, 0, 0);
        var output = new byte[1024];
        // STORAGE_PROPERTY_QUERY: StorageDeviceProperty, PropertyStandardQuery
        if (volume.IsInvalid || !DeviceIoControl(volume, IoctlStorageQueryProperty, new byte[12], 12, output, output.Length, out _, 0))
        {
            return false;
        }
        int busType = BitConverter.ToInt32(output, 28);
        return output[10] != 0 || busType is 4 or 7 or 0xC or 0xD; // RemovableMedia; 1394, USB, SD, MMC
    }

    /// <summary>Der Pfad nach Auflösen von Verknüpfungen und Abzweigungen; \\?\UNC\ als \\.</summary>
    public string FinalPath(string existingDirectory)
    {
        using SafeFileHandle dir = CreateFileW(existingDirectory, 0, FileShareReadWrite, 0, OpenExisting, FileFlagBackupSemantics, 0);
        var buffer = new char[1024];
        int length = dir.IsInvalid ? 0 : GetFinalPathNameByHandleW(dir, buffer, buffer.Length, 0);
        if (length <= 0 || length >= buffer.Length) return existingDirectory;
        string path = new(buffer, 0, length);
        return path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + path[8..]
            : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..]
            : path;
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public bool CanWrite(string directory) => CanWriteProbe(directory);

    /// <summary>Legt eine Probedatei an und löscht sie beim Schließen.</summary>
    internal static bool CanWriteProbe(string directory)
    {
        try
        {
            using var probe = new FileStream(Path.Combine(directory, ".lorvalin-probe-" + Guid.NewGuid().ToString("N")),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
