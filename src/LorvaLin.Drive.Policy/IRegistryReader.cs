using System.Collections.Generic;

namespace LorvaLin.Drive.Policy;

/// <summary>
/// Read-only access to policy values split by hive; neither member writes.
/// </summary>
public interface IRegistryReader
{
    /// <summary>Zero-write read of a policy value; null when key or value absent.</summary>
    object? GetValue(SettingsHive hive, string keyPath, string name);

    /// <summary>Zero-write list of subkey names; empty when the key is absent.</summary>
    IReadOnlyList<string> GetSubKeyNames(SettingsHive hive, string keyPath);
}
