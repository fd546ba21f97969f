using System.Security.Cryptography;
using System.Text;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Ordnernamen der Sammel-Laufwerke: aus Team-, Kanal-, Website- und Eintragsnamen werden Namen, die
/// Windows annimmt; gleichnamige Einträge werden durch einen Zusatz unterschieden, der am Schlüssel hängt
/// (nicht an der Reihenfolge), damit ein Ordner bei jeder Aktualisierung denselben Namen behält.
/// </summary>
internal static class TeamFolderNames
{
    private static readonly char[] InvalidChars = ['"', '*', ':', '<', '>', '?', '/', '\\', '|'];

    /// <summary>Ordnername je Schlüssel; gleichnamige Einträge erhalten den <see cref="ShortKey"/> als Zusatz.</summary>
    public static IReadOnlyDictionary<string, string> Assign(IEnumerable<(string Key, string Name)> entries) =>
        AssignWithSuffix(entries.Select(e => (e.Key, e.Name, ShortKey(e.Key))));

    /// <summary>
    /// Ordnername je Schlüssel; gleichnamige Einträge erhalten ihren Zusatz in Klammern, und sind sie
    /// auch damit noch gleich, zusätzlich den <see cref="ShortKey"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, string> AssignWithSuffix(IEnumerable<(string Key, string Name, string Suffix)> entries)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var group in entries.Select(e => (e.Key, Name: Clean(e.Name), e.Suffix))
                     .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
        {
            var single = group.Count() == 1;
            foreach (var e in group)
                names[e.Key] = single ? e.Name : Clean($"{e.Name} ({e.Suffix})");
        }
        foreach (var group in names.GroupBy(n => n.Value, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList())
            foreach (var (key, name) in group)
                names[key] = $"{name} ({ShortKey(key)})";
        return names;
    }

    /// <summary>Kurzer, stabiler Zusatz aus einem Schlüssel (acht Hexziffern seines SHA-256).</summary>
    public static string ShortKey(string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..8].ToLowerInvariant();

    /// <summary>Name des Ordners eines privaten bzw. freigegebenen Kanals, z. B. „Angebote (privat)“.</summary>
    public static string ChannelLabel(string displayName, ChannelKind kind) =>
        kind == ChannelKind.Standard ? displayName : $"{displayName} ({KindLabel(kind)})";

    /// <summary>Art des Kanals in Worten.</summary>
    public static string KindLabel(ChannelKind kind) => kind switch
    {
        ChannelKind.Private => "privat",
        ChannelKind.Shared => "freigegeben",
        _ => "Standard",
    };

    /// <summary>Unzulässige Zeichen werden zu „_“; Leerzeichen und Punkte am Ende fallen weg, Gerätenamen erhalten ein vorangestelltes „_“.</summary>
    private static string Clean(string name)
    {
        var clean = new string(name.Select(c => char.IsControl(c) || Array.IndexOf(InvalidChars, c) >= 0 ? '_' : c).ToArray())
            .Trim().TrimEnd('.', ' ');
        if (clean.Length == 0)
            return "_";
        return SharePointNames.IsDeviceName(clean) ? "_" + clean : clean;
    }
}
