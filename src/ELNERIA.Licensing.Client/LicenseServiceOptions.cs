using ELNERIA.Licensing.Client.Storage;

namespace ELNERIA.Licensing.Client;

/// <summary>
/// Optionen für den <see cref="LicenseService"/>; nicht gesetzte Speicher leitet der Dienst aus dem Produktcode ab.
/// </summary>
public sealed record LicenseServiceOptions
{
    /// <summary>Die Uhr der Prüfung.</summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;

    /// <summary>Ob die gespeicherten Schlüssel (Policy, Maschine, Benutzer) mitgeprüft werden.</summary>
    public bool UseStoredKeys { get; init; } = true;

    /// <summary>Schlüsselspeicher; ohne Angabe der <see cref="WindowsLicenseKeyStore"/>.</summary>
    public ILicenseKeyStore? KeyStore { get; init; }

    /// <summary>Speicher der Lizenzdaten; ohne Angabe der <see cref="DpapiLicenseStateStore"/>.</summary>
    public ILicenseStateStore? StateStore { get; init; }

    /// <summary>Quelle der Maschinen-Kennung; ohne Angabe der <see cref="RegistryMachineIdProvider"/>.</summary>
    public IMachineIdProvider? MachineIdProvider { get; init; }
}
