namespace ELNERIA.Licensing.Client.Storage;

/// <summary>A located license key together with the area it was found in.</summary>
public sealed record StoredKey(LicenseScope Scope, string Key);
