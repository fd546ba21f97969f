using System.Collections.Generic;

namespace ELNERIA.Licensing.Client.Storage;

/// <summary>
/// Rein speicherinterner Schlüsselspeicher für Tests, Demo-Setup und Integratoren.
/// Hält keinerlei persistenten Zustand — jede Instanz beginnt leer.
/// </summary>
public sealed class InMemoryLicenseKeyStore : ILicenseKeyStore
{
    private readonly Dictionary<LicenseScope, string> _keys = [];
    private readonly Lock _lock = new();

    /// <inheritdoc />
    public IReadOnlyList<StoredKey> ReadAll()
    {
        lock (_lock)
        {
            // Ordering by the enum value gives Policy, Machine, User, Direct, the priority order
            // ReadAll promises. ToList copies the entries while the lock is held.
            return _keys
                .OrderBy(k => k.Key)
                .Select(k => new StoredKey(k.Key, k.Value))
                .ToList();
        }
    }

    /// <inheritdoc />
    public void Save(LicenseScope scope, string key)
    {
        lock (_lock)
        {
            // Keys are stored compacted, matching what WindowsLicenseKeyStore writes.
            _keys[scope] = Format.LicenseKey.Compact(key);
        }
    }

    /// <summary>Entfernt den gespeicherten Schlüssel einer <see cref="LicenseScope"/>-Stelle.</summary>
    /// <param name="scope">Die zu leerende Speicherstelle.</param>
    public void Remove(LicenseScope scope)
    {
        lock (_lock)
        {
            _keys.Remove(scope);
        }
    }

    /// <summary>Entfernt alle gespeicherten Schlüssel.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _keys.Clear();
        }
    }

    /// <inheritdoc />
    public string Describe(LicenseScope scope) => scope.ToString();
}
