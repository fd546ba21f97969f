/*
 * Supplies the live machine data for the readiness check: registry values and key lists, disk
 * space of the cache location, network-path and storage detection, session and Azure AD join
 * state, the agent configuration and a read-only licence state. The registry helpers always open
 * the 64-bit view, and the server and session-host flags are derived from them. One storage probe
 * instance is shared by Volume, IsNetworkPath and Storage. Licence evaluation reloads the
 * configuration through a delegate and turns failures into an Invalid state instead of throwing.
 */
using System.Security;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.Licensing;
using LorvaLin.Drive.Policy;
using Microsoft.Win32;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Echte Prüfumgebung für die Bereitschaftsprüfung — liest Registry,
/// Datenträger, Konfiguration und Lizenz des lokalen Rechners.
/// </summary>
public sealed class WindowsReadinessEnvironment : IReadinessEnvironment
{
    public string MachineName => Environment.MachineName;

    /// <summary>
    /// True only if InstallationType is a string containing "Server", ignoring case. A missing or
    /// non-string value gives false.
    /// </summary>
    public bool IsServer =>
        Value(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType") is string edition &&
        edition.Contains("Server", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Either TSAppCompat is the integer 1 on a server installation, or EditionID contains
    /// "ServerRdsh". A missing value makes that branch false.
    /// </summary>
    public bool IsSessionHost =>
        (Value(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "TSAppCompat") is int tsAppCompat &&
         tsAppCompat == 1 && IsServer) ||
        (Value(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID") is string edition &&
         edition.Contains("ServerRdsh", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Uses the 64-bit registry view regardless of process bitness. A missing key or value returns
    /// null. Unlike ValueNames and SubKeys, access exceptions are not caught here.
    /// </summary>
    public object? Value(RegistryHive hive, string key, string name)
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var sub = root.OpenSubKey(key);

        return sub?.GetValue(name);
    }

    /// <summary>
    /// A missing key, SecurityException or UnauthorizedAccessException all yield an empty list;
    /// other exceptions propagate.
    /// </summary>
    public IReadOnlyList<string> ValueNames(RegistryHive hive, string key)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var sub = root.OpenSubKey(key);

            return sub?.GetValueNames() ?? [];
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public IReadOnlyList<string> SubKeys(RegistryHive hive, string key)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var sub = root.OpenSubKey(key);

            return sub?.GetSubKeyNames() ?? [];
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public bool FileExists(string path) => File.Exists(path);

    public (long Free, long Total)? Volume(string path)
    {
        // Der Cache-Pfad existiert typischerweise noch nicht (Prüfung VOR
        // dem Agent-Start) — Volumewerte kommen vom Wurzelverzeichnis.
        var probeRoot = Directory.Exists(path)
            ? path
            : Path.GetPathRoot(Path.GetFullPath(path)) ?? path;

        // Returns null if the probe reports either free or total bytes as null. Example: for a
        // missing D:\Cache\Agent, both values come from D:\.
        return (_probe.FreeBytes(probeRoot), _probe.TotalBytes(probeRoot)) is ({ } free, { } total)
            ? (free, total)
            : null;
    }

    public bool IsNetworkPath(string path) => _probe.IsNetworkPath(path);

    /// <summary>
    /// Speichererkennung — delegiert an denselben Probe wie die übrigen Methoden.
    /// </summary>
    public StorageReport Storage() => StorageEnvironment.Detect(_probe);

    public int InteractiveSessions => LoginMethodRules.InteractiveSessions();

    /// <summary>
    /// Echter Azure-AD-Join-Zustand über <see cref="WindowsAadJoinProbe"/>.
    /// </summary>
    public AadJoinState AadJoin() => new WindowsAadJoinProbe().Query();

    /// <summary>
    /// Builds a fresh loader on each call, so every call rereads the registry.
    /// </summary>
    public AgentConfiguration Configuration()
    {
        return new ConfigurationLoader(new WindowsRegistryReader()).Load();
    }

    public LicenseState License()
    {
        // Read-only: die Testphase wird bei der Prüfung nicht gespeichert.
        try
        {
            // The tenant delegate calls Configuration() and reloads the configuration whenever the
            // service asks for the tenant. The service is disposed when this block ends.
            using var service = new DriveLicenseService(new DriveLicenseOptions
            {
                ConfiguredTenant = () => Configuration().Machine.TenantId,
                PersistTrial = false,
            });

            return service.Current();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except OutOfMemoryException becomes an Invalid state with no further
            // data, carrying the exception message.
            return new LicenseState(
                LicenseStatus.Invalid,
                null,
                [],
                null,
                "Lizenzprüfung nicht möglich: " + ex.Message);
        }
    }

    public LicenseUsageSnapshot LicenseUsage() => LicenseUsageSnapshot.Load();

    public CacheRootResult CacheRoot(string configured) =>
        CacheRootCheck.Check(configured, new WindowsCacheRootProbe());

    /// <summary>
    /// Created once per instance and shared by Volume, IsNetworkPath and Storage.
    /// </summary>
    private readonly IStorageProbe _probe = new WindowsStorageProbe();
}
