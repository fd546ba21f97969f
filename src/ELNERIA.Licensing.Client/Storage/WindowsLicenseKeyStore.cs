/*
 * Works out the storage locations for one product code and reads or writes license keys at three
 * places: a policy registry value under HKLM (64-bit view), a file under the common application
 * data folder and a file under the local application data folder. ReadAll checks them in the order
 * Policy, Machine, User and returns only non-blank values. Access and I/O errors are swallowed
 * there, so an unreadable location counts as absent. Save compacts the key first and turns
 * permission and I/O failures into LicenseStorageException, with a message that names the location
 * through Describe. The state store also calls EnsureSharedDirectory so that its file lands in the
 * same shared machine folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace ELNERIA.Licensing.Client.Storage;

/// <summary>Speicherorte und Policy-Schlüsselname für einen Produktcode.</summary>
public sealed record LicenseLocations
{
    /// <summary>Dateiname des Lizenzschlüssels — gibt es am Machine-Ort, liest der PFC ihn mit.</summary>
    public const string FileName = "license.ubl";

    /// <summary>Dateiname der von der Lib geführten Lizenzdaten (Zähler).</summary>
    public const string StateFileName = "state.bin";

    /// <summary>Name des Registry-Werts mit dem Lizenzschlüssel am Policy-Ort (vorgegeben vom PFC).</summary>
    public const string PolicyValueName = "LicenseKey";

    /// <summary>HKLM-Unterschlüssel für Policy-Installationen.</summary>
    public required string PolicyKeyPath { get; init; }

    /// <summary>Ordner für maschinenweite Installationen.</summary>
    public required string MachineDirectory { get; init; }

    /// <summary>Ordner für nutzerbezogene Installationen.</summary>
    public required string UserDirectory { get; init; }

    /// <summary>Dateipfad am Maschinen-Ort.</summary>
    public string MachineFile => Path.Combine(MachineDirectory, FileName);

    /// <summary>Dateipfad am Nutzer-Ort.</summary>
    public string UserFile => Path.Combine(UserDirectory, FileName);

    /// <summary>Dateipfad der von der Lib geführten Lizenzdaten.</summary>
    public string StateFile => Path.Combine(MachineDirectory, StateFileName);

    /// <summary>Leitet alle Speicherorte aus dem Produktcode ab.</summary>
    public static LicenseLocations For(string productCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productCode);
        // The product code becomes a folder name and a registry key segment. Rejecting invalid
        // file-name characters (which include the path separators) and ".." keeps it inside the
        // product folder, so "..\x" or "a/b" throws here.
        if (productCode.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || productCode.Contains(".."))
        {
            throw new ArgumentException("Ungültiger Produktcode.", nameof(productCode));
        }

        // All three locations use the same product code as the last segment under one fixed vendor
        // folder or key.
        return new LicenseLocations
        {
            PolicyKeyPath = $@"SOFTWARE\Policies\dorsaria\{productCode}",
            MachineDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "dorsaria", productCode),
            UserDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "dorsaria", productCode)
        };
    }
}

/// <summary>
/// Registry-/Dateispeicher mit PFC-Prioritätsreihenfolge (Policy → Machine → User).
/// Lesen liefert eine rohe Priorität; die fachliche Bewertung übernimmt der
/// <see cref="LicenseResolver"/>.
/// </summary>
public sealed class WindowsLicenseKeyStore : ILicenseKeyStore
{
    /// <summary>Erstellt den Speicher mit den gegebenen Orten.</summary>
    public WindowsLicenseKeyStore(LicenseLocations locations)
    {
        Locations = locations;
    }

    /// <summary>Die verwendeten Speicherorte.</summary>
    public LicenseLocations Locations { get; }

    /// <inheritdoc />
    public IReadOnlyList<StoredKey> ReadAll()
    {
        // The order of the checks below sets the priority order of the returned list. A location
        // that is missing, blank or unreadable is simply left out.
        List<StoredKey> found = [];

        string? policy = ReadPolicy();
        if (policy is not null)
        {
            found.Add(new StoredKey(LicenseScope.Policy, policy));
        }

        string? machine = ReadFile(Locations.MachineFile);
        if (machine is not null)
        {
            found.Add(new StoredKey(LicenseScope.Machine, machine));
        }

        string? user = ReadFile(Locations.UserFile);
        if (user is not null)
        {
            found.Add(new StoredKey(LicenseScope.User, user));
        }

        return found;
    }

    /// <inheritdoc />
    public void Save(LicenseScope scope, string key)
    {
        // Compacting once here means every location stores the same normalized form of the key.
        string compact = Format.LicenseKey.Compact(key);
        try
        {
            switch (scope)
            {
                case LicenseScope.Policy:
                    // The 64-bit registry view makes a 32-bit process use the same key that 64-bit
                    // readers see. Without write access to HKLM this throws, and the handlers
                    // below translate that.
                    using (RegistryKey hive = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey policyKey = hive.CreateSubKey(Locations.PolicyKeyPath, true)!)
                    {
                        policyKey.SetValue(
                            LicenseLocations.PolicyValueName, compact, RegistryValueKind.String);
                    }
                    break;
                case LicenseScope.Machine:
                    // Only the machine folder gets shared modify rights for users. The user folder
                    // at 428 is created with default inherited permissions.
                    EnsureSharedDirectory(Locations.MachineDirectory);
                    File.WriteAllText(Locations.MachineFile, compact);
                    break;
                case LicenseScope.User:
                    Directory.CreateDirectory(Locations.UserDirectory);
                    File.WriteAllText(Locations.UserFile, compact);
                    break;
                default:
                    // Direct and any undefined scope value land here. ArgumentOutOfRangeException
                    // is not among the caught types, so it reaches the caller unwrapped.
                    throw new ArgumentOutOfRangeException(nameof(scope),
                        "Direkt übergebene Schlüssel speichert das Produkt selbst.");
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new LicenseStorageException(
                Messages.Format("Save_NoPermission", Describe(scope)), ex);
        }
        catch (IOException ex)
        {
            // The original I/O message is put into the formatted text alongside the location, and
            // the exception is kept as the inner cause.
            throw new LicenseStorageException(
                Messages.Format("Save_IoError", Describe(scope), ex.Message), ex);
        }
    }

    /// <inheritdoc />
    public string Describe(LicenseScope scope) => scope switch
    {
        LicenseScope.Policy => $@"HKLM\{Locations.PolicyKeyPath}\{LicenseLocations.PolicyValueName}",
        LicenseScope.Machine => Locations.MachineFile,
        LicenseScope.User => Locations.UserFile,
        _ => Messages.Get("Scope_Direct")
    };

    /// <summary>
    /// Legt den Ordner für einen maschinenweiten Lizenzschlüssel an und gibt den Benutzern
    /// darauf das Recht Modify.
    /// Nur beim ersten Anlegen: einen vorhandenen Ordner lässt die Methode unverändert.
    /// </summary>
    internal static void EnsureSharedDirectory(string path)
    {
        // An existing folder returns at once, so only the process that creates the folder adds the
        // access rule. A folder created some other way keeps its permissions.
        if (Directory.Exists(path))
        {
            return;
        }

        Directory.CreateDirectory(path);
        try
        {
            DirectoryInfo directory = new(path);
            DirectorySecurity security = directory.GetAccessControl();
            // Container and object inheritance pass the Users modify right on to subfolders and
            // files created later, such as the key file and the state file.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            directory.SetAccessControl(security);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
            or InvalidOperationException or IOException or PlatformNotSupportedException)
        {
            // Nicht kritisch: dann gilt der vom übergeordneten Ordner geerbte Zugriff.
        }
    }

    private string? ReadPolicy()
    {
        try
        {
            using RegistryKey hive = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hive.OpenSubKey(Locations.PolicyKeyPath);
            // Using "as string" makes a value stored with a non-string kind, such as a DWORD, read
            // as null, so it is treated as if no policy key were set.
            string? value = key?.GetValue(LicenseLocations.PolicyValueName) as string;
            // A blank or whitespace-only value counts as absent, so it does not hide a valid key
            // at a lower-priority location.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static string? ReadFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            string content = File.ReadAllText(path);
            // Non-blank content is returned unchanged, including surrounding whitespace or line
            // breaks. Only whitespace-only files are dropped.
            return string.IsNullOrWhiteSpace(content) ? null : content;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
