/*
 * Stores the license state as JSON, encrypted with machine-scope DPAPI, and uses a named mutex
 * built from the product code so that separate processes take turns at reading, changing and
 * writing it. Read and Update both run their work through WithLock, which opens that mutex with
 * OpenMutex and then calls Load. Update lets the caller change the loaded object, writes it to a
 * temporary file and then moves that file over the target. A file that is missing, cannot be
 * decrypted or cannot be parsed yields an empty state, and an unparsable file is renamed with a
 * ".bad" suffix first.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ELNERIA.Licensing.Client.Storage;

/// <summary>
/// Lokale Lizenzdaten, DPAPI-geschützt im gemeinsamen Produktordner, mit Sperre
/// gegen das parallele Lesen-Ändern-Schreiben mehrerer Prozesse.
/// Die Datei liegt in einem maschinenweiten, für alle Anwender beschreibbaren Ordner und
/// ist daher kein Manipulationsschutz.
/// </summary>
public sealed class DpapiLicenseStateStore : ILicenseStateStore
{
    // Feste Zusatz-Entropie für die DPAPI-Nutzlast.
    private static readonly byte[] Entropy = "ELNERIA.Licensing.State.v1"u8.ToArray();
    /// <summary>
    /// The product code is lower-cased, so codes that differ only in case share one mutex: "ABC"
    /// and "abc" both end in "State.abc".
    /// </summary>
    private readonly string _mutexName;

    /// <summary>Speicher über den Pfad und den Produktcode einer Lizenz.</summary>
    public DpapiLicenseStateStore(string path, string productCode)
    {
        _mutexName = "ELNERIA.Licensing.State." + productCode.ToLowerInvariant();
        Path = path;
    }

    /// <summary>Pfad der geschützten Datei.</summary>
    public string Path { get; }

    /// <inheritdoc />
    public LicenseStateData Read()
    {
        try
        {
            return WithLock(Load);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read turns I/O and access errors into an empty state. Update instead wraps them in
            // LicenseStorageException.
            return new LicenseStateData();
        }
    }

    /// <inheritdoc />
    public T Update<T>(Func<LicenseStateData, T> change)
    {
        try
        {
            return WithLock(() =>
            {
                // Loading inside the lock lets the change start from the latest state written by
                // any process that also took the lock.
                LicenseStateData data = Load();
                T result = change(data);
                // On first creation, the state file's folder gets modify rights for local users,
                // the same as the machine key folder.
                WindowsLicenseKeyStore.EnsureSharedDirectory(System.IO.Path.GetDirectoryName(Path)!);
                byte[] protectedBytes = ProtectedData.Protect(
                    JsonSerializer.SerializeToUtf8Bytes(data), Entropy, DataProtectionScope.LocalMachine);
                // The new content is written to a sibling ".tmp" file and then moved over the
                // target, so the target is never written in place.
                string temp = Path + ".tmp";
                File.WriteAllBytes(temp, protectedBytes);
                File.Move(temp, Path, overwrite: true);
                return result;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException)
        {
            // This also catches CryptographicException thrown by Protect, so a failure to encrypt
            // reaches callers as a storage error, just like a failed write.
            throw new LicenseStorageException(Messages.Format("State_WriteError", Path), ex);
        }
    }

    private LicenseStateData Load()
    {
        if (!File.Exists(Path))
        {
            return new LicenseStateData();
        }

        try
        {
            byte[] unprotected = ProtectedData.Unprotect(
                File.ReadAllBytes(Path), Entropy, DataProtectionScope.LocalMachine);
            // JSON "null" deserializes to null, which is why the fallback to an empty state is
            // needed.
            return JsonSerializer.Deserialize<LicenseStateData>(unprotected) ?? new LicenseStateData();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // Nicht lesbar: die Datei zur Seite legen.
            try { File.Move(Path, Path + ".bad", overwrite: true); }
            catch (IOException) { /* nicht sicherbar */ }
            catch (UnauthorizedAccessException) { /* nicht sicherbar */ }
            return new LicenseStateData();
        }
    }

    private T WithLock<T>(Func<T> action)
    {
        using Mutex mutex = OpenMutex();
        bool owned = false;
        try
        {
            try
            {
                // The wait is bounded at 10 seconds. The result decides whether the finally block
                // releases the mutex.
                owned = mutex.WaitOne(TimeSpan.FromSeconds(10));
            }
            catch (AbandonedMutexException)
            {
                // AbandonedMutexException means the wait still acquired the mutex, so it must
                // still be released.
                owned = true; // vom beendeten Vorbesitzer aufgegeben, jetzt in eigenem Besitz
            }
            return action();
        }
        finally
        {
            // The release is guarded because calling ReleaseMutex on a mutex this thread does not
            // own throws.
            if (owned)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    private Mutex OpenMutex()
    {
        try
        {
            // The "Global\" name is shared across sessions. If creating it is denied, the "Local\"
            // name still coordinates processes within the current session.
            return new Mutex(false, "Global\\" + _mutexName);
        }
        catch (UnauthorizedAccessException)
        {
            return new Mutex(false, "Local\\" + _mutexName);
        }
    }
}
