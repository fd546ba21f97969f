using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LorvaLin.Drive.Core.Storage;

/// <summary>Profil, FSLogix und Datenträger der Sitzung unter Windows.</summary>
public sealed class WindowsStorageProbe : IStorageProbe
{
    private const string FsLogixKey = @"SOFTWARE\FSLogix\Profiles";

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool GetProfileType(out int flags);

    public string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public string UserProfile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public string MachineName => Environment.MachineName;

    public bool IsNetworkPath(string path)
    {
        string full = Path.GetFullPath(path);
        return full.StartsWith(@"\\", StringComparison.Ordinal)
            || new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network;
    }

    public long? FreeBytes(string path) => Drive(path)?.AvailableFreeSpace;

    public long? TotalBytes(string path) => Drive(path)?.TotalSize;

    private DriveInfo? Drive(string path) => IsNetworkPath(path) ? null : new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);

    public bool FsLogixEnabled() => Registry.LocalMachine.OpenSubKey(FsLogixKey)?.GetValue("Enabled") is int e && e == 1;

    /// <summary>FSLogix führt jede Sitzung mit eingebundenem Container unter Sessions\{SID}.</summary>
    public bool ProfileInContainer()
    {
        using RegistryKey? session = Registry.LocalMachine.OpenSubKey(FsLogixKey + @"\Sessions\" + UserPaths.CurrentSid());
        return session is not null;
    }

    public string RedirectionsXml()
    {
        string? folder = Registry.LocalMachine.OpenSubKey(FsLogixKey)?.GetValue("RedirXMLSourceFolder") as string;
        string file = Path.Combine(Environment.ExpandEnvironmentVariables(folder ?? ""), "redirections.xml");
        return folder is not null && File.Exists(file) ? File.ReadAllText(file) : "";
    }

    public ProfileKind ProfileKind()
    {
        if (!GetProfileType(out int flags)) return Storage.ProfileKind.Normal;
        if ((flags & 1) != 0) return Storage.ProfileKind.Temporary;   // PT_TEMPORARY
        if ((flags & 4) != 0) return Storage.ProfileKind.Mandatory;   // PT_MANDATORY
        if ((flags & 2) == 0) return Storage.ProfileKind.Normal;      // PT_ROAMING
        // Servergespeichert; mit DeleteRoamingCache wird die lokale Kopie bei der Abmeldung gelöscht.
        return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\System")?.GetValue("DeleteRoamingCache") is int d && d == 1
            ? Storage.ProfileKind.DiscardedAtLogoff
            : Storage.ProfileKind.Roaming;
    }

    public bool CanWrite(string directory) => WindowsCacheRootProbe.CanWriteProbe(directory);

    /// <summary>FILE_ATTRIBUTE_RECALL_ON_OPEN (0x40000) oder FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS (0x400000) am
    /// Ordner oder am nächsten vorhandenen übergeordneten Ordner.</summary>
    public bool IsDemandHydrated(string path)
    {
        var dir = new DirectoryInfo(path);
        while (dir is { Exists: false }) dir = dir.Parent;
        return dir is not null && ((int)dir.Attributes & (0x40000 | 0x400000)) != 0;
    }
}
