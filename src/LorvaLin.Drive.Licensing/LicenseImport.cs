using ELNERIA.Licensing.Model;

namespace LorvaLin.Drive.Licensing;

/// <summary>Testzeitraum: Beginn und zuletzt gesehener Zeitpunkt.</summary>
public sealed record TrialData(DateTimeOffset StartUtc, DateTimeOffset? LatestSeenUtc);

/// <summary>
/// Einrichtung der Lizenz: liest einen eingefügten Lizenzschlüssel – auch aus einem größeren Text
/// (eine Datei, eine E-Mail), in dem nach dem Präfix <c>UBL1.</c> gesucht wird –, prüft ihn,
/// speichert ihn im gewünschten Geltungsbereich und lässt die Lizenz neu bewerten.
/// </summary>
public static class LicenseImport
{
    /// <summary>Liest eine Lizenzschlüsseldatei und sucht dabei nach dem Präfix <c>UBL1.</c>.</summary>
    public static string? ReadKeyFile(string path)
        => DriveLicenseKeyStore.ExtractKey(File.ReadAllText(path));

    /// <summary>
    /// Prüft einen eingefügten Lizenzschlüssel bzw. Text (er wird nach dem Präfix <c>UBL1.</c>
    /// durchsucht) und speichert ihn im gewünschten Geltungsbereich.
    /// Ein ungültiger Schlüssel wird nicht gespeichert; ein Schlüssel für einen fremden Tenant
    /// schon (das Ergebnis weist dann auf den <see cref="LicenseState.WrongTenant"/>-Zustand hin).
    /// </summary>
    public static LicenseImportResult Import(
        DriveLicenseService license, string keyOrText,
        ELNERIA.Licensing.Client.Storage.LicenseScope scope = ELNERIA.Licensing.Client.Storage.LicenseScope.Machine,
        string? tenantId = null)
    {
        var key = DriveLicenseKeyStore.ExtractKey(keyOrText);
        if (key is null)
            return new LicenseImportResult(false,
                "Im eingefügten Text bzw. in der Datei wurde kein Lizenzschlüssel gefunden (er beginnt mit „UBL1.“).");
        var status = license.EvaluateKey(key, new BindingContext { TenantId = tenantId });
        if (status.State is LicenseState.Invalid
            or LicenseState.WrongProduct or LicenseState.Missing)
            return new LicenseImportResult(false, "Der Lizenzschlüssel wurde nicht gespeichert: " + status.MessageDe);

        try { license.KeyStore.Save(scope, key); }
        catch (ELNERIA.Licensing.Client.Storage.LicenseStorageException ex)
        {
            return new LicenseImportResult(false, ex.Message);
        }
        license.Invalidate();

        var suffix = status.State == LicenseState.WrongBinding
            ? " Hinweis: Der Schlüssel gilt nicht für den derzeit eingestellten Tenant; " + status.MessageDe
            : " " + status.MessageDe;

        return new LicenseImportResult(true, $"Lizenzschlüssel gespeichert ({license.KeyStore.Describe(scope)}).{suffix}");
    }
}
