namespace ELNERIA.Licensing.Client.Storage;

/// <summary>Verschiedene Speicherorte, in bevorzugter Reihenfolge <see cref="Policy"/> &gt; <see cref="Machine"/> &gt; <see cref="User"/>.</summary>
public enum LicenseScope
{
    /// <summary>Per Gruppenrichtlinie verteilter Schlüsselspeicher (höchste Priorität).</summary>
    Policy = 1,

    /// <summary>Maschinenweiter Schlüsselspeicher.</summary>
    Machine = 2,

    /// <summary>Nutzerbezogener Schlüsselspeicher (niedrigste Priorität).</summary>
    User = 3,

    /// <summary>Direkt übergebener Schlüssel (nicht persistent).</summary>
    Direct = 4,
}

/// <summary>Schreib- und Leseschicht für die Lizenzschlüssel der einzelnen <see cref="LicenseScope"/>-Stellen.</summary>
public interface ILicenseKeyStore
{
    /// <summary>Liest alle Schlüssel in Prioritätsreihenfolge; nicht vorhandene Speicherorte fehlen.</summary>
    IReadOnlyList<StoredKey> ReadAll();

    /// <summary>Speichert den Lizenzschlüssel an der <see cref="LicenseScope"/>-Stelle. Überschreibt einen vorhandenen Wert.</summary>
    /// <param name="scope">Zielort (<see cref="LicenseScope.Policy"/>, <see cref="LicenseScope.Machine"/> oder <see cref="LicenseScope.User"/>).</param>
    /// <param name="key">Der zu speichernde Produktschlüssel.</param>
    void Save(LicenseScope scope, string key);

    /// <summary>Menschenlesbare Kennzeichnung einer <see cref="LicenseScope"/>-Stelle.</summary>
    string Describe(LicenseScope scope);
}
