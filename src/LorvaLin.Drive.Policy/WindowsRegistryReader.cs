using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace LorvaLin.Drive.Policy;

public sealed class WindowsRegistryReader : IRegistryReader
{
    /// <summary>Zero-write read of a policy value; null when key or value absent.</summary>
    public object? GetValue(SettingsHive hive, string keyPath, string name)
    {
        using RegistryKey? key = Open(hive, keyPath);
        return key?.GetValue(name);
    }

    /// <summary>Zero-write list of subkey names; empty when the key is absent.</summary>
    public IReadOnlyList<string> GetSubKeyNames(SettingsHive hive, string keyPath)
    {
        using RegistryKey? key = Open(hive, keyPath);
        return key?.GetSubKeyNames() ?? Array.Empty<string>();
    }

    private static RegistryKey? Open(SettingsHive hive, string keyPath)
    {
        // Registry64 reads the 64-bit view even from a 32-bit process, avoiding WOW6432Node
        // redirection.
        RegistryKey baseKey = RegistryKey.OpenBaseKey(
            hive == SettingsHive.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
            RegistryView.Registry64);
        try
        {
            return baseKey.OpenSubKey(keyPath, false);
        }
        catch (System.Security.SecurityException)
        {
            // Access denied is reported as an absent key.
            return null;
        }
        finally
        {
            // The returned subkey holds its own handle, so closing the base key leaves it open.
            baseKey.Dispose();
        }
    }
}
