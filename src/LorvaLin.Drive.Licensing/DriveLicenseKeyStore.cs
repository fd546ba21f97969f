using System.Text.RegularExpressions;
using LorvaLin.Drive.Policy;
using ELNERIA.Licensing.Client.Storage;

namespace LorvaLin.Drive.Licensing;

/// <summary>
/// The key store of the host: the vendor library's store finds a license in the HKLM and HKCU
/// registry — a file distributed through a group policy ("License" policy, "LicenseFile"
/// value) is added as the group-policy scope. An unreadable or empty file falls back to the
/// plain search and is noted in the log (<see cref="LicenseFileProblem"/>).
/// </summary>
public sealed partial class DriveLicenseKeyStore : ILicenseKeyStore
{
    public const string LicenseKeyValue = "LicenseKey";
    public const string LicenseFileValue = "LicenseFile";

    private readonly IRegistryReader _registry;

    public DriveLicenseKeyStore(ILicenseKeyStore inner, IRegistryReader registry)
    {
        _registry = registry;
        Inner = inner;
    }

    /// <summary>The plain store (registry and license file).</summary>
    public ILicenseKeyStore Inner { get; }

    /// <summary>Problem with the group-policy license file of the last search — for the log (null without a problem).</summary>
    public string? LicenseFileProblem { get; private set; }

    /// <summary>The license file path configured by policy — otherwise null.</summary>
    public string? PolicyLicenseFile
    {
        get
        {
            var value = _registry.GetValue(SettingsHive.LocalMachine, @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive", LicenseFileValue);
            return value is string path && !string.IsNullOrWhiteSpace(path)
                ? Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))
                : null;
        }
    }

    public IReadOnlyList<StoredKey> ReadAll()
    {
        var found = new List<StoredKey>();
        var inner = Inner.ReadAll();
        found.AddRange(inner.Where(k => k.Scope == LicenseScope.Policy));

        LicenseFileProblem = null;
        if (PolicyLicenseFile is { } path)
        {
            try
            {
                var key = ExtractKey(File.ReadAllText(path));
                if (key is not null)
                    found.Add(new StoredKey(LicenseScope.Policy, key));
                else
                    LicenseFileProblem = $"Die Lizenzdatei aus der Richtlinie „Lizenz“ enthält keinen Lizenzschlüssel ({path}).";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                LicenseFileProblem = $"Die Lizenzdatei aus der Richtlinie „Lizenz“ ist nicht lesbar ({path}): {ex.Message}";
            }
        }

        found.AddRange(inner.Where(k => k.Scope != LicenseScope.Policy));
        return found;
    }

    public void Save(LicenseScope scope, string key) => Inner.Save(scope, key);
    public string Describe(LicenseScope scope) => Inner.Describe(scope);

    [GeneratedRegex(@"UBL1\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+")]
    private static partial Regex Ubl1();

    /// <summary>Extracts the license key from file content (comment lines at the start allowed).</summary>
    public static string? ExtractKey(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var joined = string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
        var match = Ubl1().Match(joined);
        return match.Success ? match.Value : null;
    }

    public static string ScopeText(LicenseScope? scope) => scope switch
    {
        LicenseScope.Policy => "Gruppenrichtlinie (Lizenzschlüssel bzw. Lizenzdatei)",
        LicenseScope.Machine => "Lizenzdatei für alle Benutzer des Computers",
        LicenseScope.User => "Lizenzdatei dieses Benutzers",
        LicenseScope.Direct => "direkt übergeben",
        _ => "–",
    };
}
