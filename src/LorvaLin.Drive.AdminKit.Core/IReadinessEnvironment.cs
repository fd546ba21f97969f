using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Storage;
using Microsoft.Win32;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Woraus die Bereitschaftsprüfung liest: Registry, Datenträger, Speicher, Anmeldung,
/// Konfiguration und Lizenz des Rechners. Verändert nichts.
/// </summary>
public interface IReadinessEnvironment
{
    bool IsServer { get; }
    bool IsSessionHost { get; }
    object? Value(RegistryHive hive, string key, string name);
    IReadOnlyList<string> ValueNames(RegistryHive hive, string key);
    IReadOnlyList<string> SubKeys(RegistryHive hive, string key);
    bool FileExists(string path);
    (long Free, long Total)? Volume(string path);
    bool IsNetworkPath(string path);
    StorageReport Storage();
    int InteractiveSessions { get; }
    AadJoinState AadJoin();
    AgentConfiguration Configuration();

    /// <summary>Lizenzstand; null, wenn nicht ermittelbar.</summary>
    LicenseState? License();

    /// <summary>Zuletzt ermittelte Lizenznutzung; null, wenn noch nie ermittelt.</summary>
    LicenseUsageSnapshot? LicenseUsage();

    /// <summary>Prüfung des Cache-Stammverzeichnisses; null, wenn nicht prüfbar.</summary>
    CacheRootResult? CacheRoot(string configured);
}

/// <summary>Angaben des Administrators zur Bereitschaftsprüfung.</summary>
public sealed record ReadinessOptions
{
    /// <summary>Ist der Host persistent? null = nicht angegeben.</summary>
    public bool? HostPersistent { get; init; }

    /// <summary>Steht eine Tenant-Migration an?</summary>
    public bool TenantMigration { get; init; }
}
