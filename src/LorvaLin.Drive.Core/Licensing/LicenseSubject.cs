namespace LorvaLin.Drive.Core.Licensing;

/// <summary>Inhaber einer Lizenz: das Entra-Benutzerobjekt im Mandanten.</summary>
public sealed record LicenseSubject(string TenantId, string ObjectId)
{
    /// <summary>Schlüssel der Liste mit gesperrten Inhabern (Plan 03).</summary>
    public string Key => $"{TenantId.ToLowerInvariant()}|{ObjectId.ToLowerInvariant()}";
}

/// <summary>Ein ausgestelltes Recht mit eigenem Gültigkeitsende (Standard: unbegrenzt).</summary>
public sealed record FeatureFlag(string Name, DateTimeOffset? ExpiresUtc = null)
{
    /// <summary>Ob das Recht zum Zeitpunkt <paramref name="now"/> gilt.</summary>
    public bool IsActive(DateTimeOffset now) => ExpiresUtc is not { } end || now < end;
}
