using System.Xml.Linq;

namespace LorvaLin.Drive.Core.Storage;

/// <summary>Was über das Profil der Sitzung bekannt ist: Ort, Beständigkeit, Container und Platz.</summary>
public sealed record StorageReport(
    string LocalAppData,
    bool ProfileOnNetwork,
    bool ProfilePersistent,
    bool InFsLogixContainer,
    long? ProfileFreeBytes,
    long? ProfileTotalBytes,
    bool ExcludedByRedirections,
    string? ExclusionRule,
    ProfileKind Profile,
    bool ProfileWritable);

public static class StorageEnvironment
{
    public static StorageReport Detect(IStorageProbe probe)
    {
        string localAppData = probe.LocalAppData;
        ProfileKind kind = probe.ProfileKind();
        bool container = probe.FsLogixEnabled() && probe.ProfileInContainer();
        string? rule = container
            ? ExcludingRule(probe.RedirectionsXml(),
                Path.GetRelativePath(probe.UserProfile, StorageLayout.ProfileDataDirectory(localAppData)))
            : null;
        return new StorageReport(
            localAppData,
            probe.IsNetworkPath(localAppData),
            container || kind is ProfileKind.Normal or ProfileKind.Roaming,
            container,
            probe.FreeBytes(localAppData),
            probe.TotalBytes(localAppData),
            rule is not null,
            rule,
            kind,
            probe.CanWrite(localAppData));
    }

    /// <summary>Der Ausschluss aus redirections.xml, der <paramref name="relative"/> aus dem Container nimmt,
    /// sofern kein Include ihn zurückholt; <c>null</c> ohne solchen Ausschluss.</summary>
    internal static string? ExcludingRule(string redirectionsXml, string relative)
    {
        if (string.IsNullOrWhiteSpace(redirectionsXml)) return null;
        XDocument doc;
        try { doc = XDocument.Parse(redirectionsXml); }
        catch (System.Xml.XmlException) { return null; }
        bool Covers(XElement e) =>
            relative.Equals(e.Value.Trim().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            || relative.StartsWith(e.Value.Trim().TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        if (doc.Descendants("Include").Any(Covers)) return null;
        return doc.Descendants("Exclude").FirstOrDefault(Covers)?.Value.Trim();
    }
}
