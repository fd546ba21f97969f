using Microsoft.Win32;

namespace ELNERIA.Licensing.Client;

/// <summary>Liest die MachineGuid aus HKLM\SOFTWARE\Microsoft\Cryptography (64-Bit-Ansicht).</summary>
public sealed class RegistryMachineIdProvider : IMachineIdProvider
{
    /// <inheritdoc />
    /// <remarks>Läuft bei jeder Prüfung: jeder Fehler ergibt <c>null</c> (keine Maschinenbindung prüfbar).</remarks>
    public string? GetMachineGuid()
    {
        try
        {
            using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid)
                ? guid.Trim().Trim('{', '}').ToLowerInvariant()
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
