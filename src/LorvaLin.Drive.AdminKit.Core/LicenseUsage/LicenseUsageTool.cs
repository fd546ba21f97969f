using LorvaLin.Drive.Licensing;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>Liest den Download der Anmeldeprotokolle aus dem Entra-Portal (.json oder .csv).</summary>
public static class LicenseUsageTool
{
    public static IReadOnlyList<SignInRecord> ReadFile(string path)
    {
        var text = File.ReadAllText(path);
        return Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)
            ? NamedUserUsage.ParseJson(text)
            : NamedUserUsage.ParseCsv(text);
    }
}
