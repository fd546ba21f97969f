using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Ersetzt Benutzer-, Datei-, Ordner- und Websitenamen sowie E-Mail-Adressen durch #-Kürzel
/// (gesalzener Hash, je Paket verschieden; gleiche Namen haben im Paket dasselbe Kürzel) und
/// entfernt Tokens.
/// </summary>
public sealed partial class Anonymizer
{
    private readonly byte[] _salt = RandomNumberGenerator.GetBytes(16);
    private readonly HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Pfad- und Adressteile, die keine Namen sind.</summary>
    private static readonly HashSet<string> Plain = new(StringComparer.OrdinalIgnoreCase)
    {
        "sites", "teams", "personal", "Users", "AppData", "Local", "Roaming", "ProgramData", "LorvaLin.Drive",
    };

    /// <summary>Ein Name, der auch im Freitext ersetzt wird (kürzere als drei Zeichen nicht).</summary>
    public void AddKnown(string? name)
    {
        if (name?.Trim() is { Length: >= 3 } n) { _known.Add(n); }
    }

    public string Hash(string? value)
    {
        if (string.IsNullOrEmpty(value)) { return ""; }
        var data = _salt.Concat(Encoding.UTF8.GetBytes(value.Trim().ToLowerInvariant())).ToArray();
        return "#" + Convert.ToHexString(SHA256.HashData(data))[..8].ToLowerInvariant();
    }

    /// <summary>Freitext: Tokens entfernt; Adressen, Pfade, E-Mail-Adressen und bekannte Namen ersetzt, auf Wunsch auch GUIDs.</summary>
    public string Text(string? text, bool guidHash = false)
    {
        if (string.IsNullOrEmpty(text)) { return ""; }
        var s = Jwt().Replace(text, "(Token entfernt)");
        s = Bearer().Replace(s, "$1(Token entfernt)");
        s = Urls().Replace(s, m => Url(m.Value));
        s = Mail().Replace(s, m => Hash(m.Value));
        s = Paths().Replace(s, m => Path(m.Value));
        foreach (var name in _known.OrderByDescending(n => n.Length))
        {
            s = Regex.Replace(s, @"(?<![\w#])" + Regex.Escape(name) + @"(?!\w)", Hash(name), RegexOptions.IgnoreCase);
        }
        return guidHash ? Guids().Replace(s, m => Hash(m.Value)) : s;
    }

    /// <summary>Pfad: das Laufwerk bleibt, jeder Name (auch Server und Freigabe) wird ersetzt, die Dateiendung bleibt.</summary>
    public string Path(string? path)
    {
        if (string.IsNullOrEmpty(path)) { return ""; }
        var unc = path.StartsWith(@"\\", StringComparison.Ordinal);
        var parts = path.TrimStart('\\').Split('\\');
        for (var i = unc ? 0 : 1; i < parts.Length; i++)
        {
            parts[i] = Segment(parts[i], keepExtension: i == parts.Length - 1);
        }
        return (unc ? @"\\" : "") + string.Join('\\', parts);
    }

    /// <summary>Adresse: Schema und Domäne bleiben, Mandant im Hostnamen und Pfadteile werden ersetzt, die Abfrage entfällt.</summary>
    public string Url(string? url)
    {
        if (string.IsNullOrEmpty(url)) { return ""; }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host.Length == 0) { return Hash(url); }
        var labels = uri.Host.Split('.');
        var host = labels.Length > 2 ? Hash(labels[0]) + uri.Host[labels[0].Length..] : uri.Host;
        var path = string.Join('/', Uri.UnescapeDataString(uri.AbsolutePath).Split('/').Select(p => Segment(p, false)));
        return uri.Scheme + "://" + host + path;
    }

    private string Segment(string part, bool keepExtension)
    {
        if (part.Length == 0 || Plain.Contains(part) || (part.Length == 2 && part[1] == ':')) { return part; }
        var ext = keepExtension ? System.IO.Path.GetExtension(part) : "";
        return Hash(part[..^ext.Length]) + ext;
    }

    [GeneratedRegex(@"eyJ[\w-]+\.[\w-]+\.[\w-]*")]
    private static partial Regex Jwt();

    [GeneratedRegex(@"(?i)(bearer\s+)\S+")]
    private static partial Regex Bearer();

    [GeneratedRegex(@"https?://[^\s""'<>;|]+")]
    private static partial Regex Urls();

    [GeneratedRegex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+")]
    private static partial Regex Mail();

    [GeneratedRegex(@"(?:[A-Za-z]:\\|\\\\)(?:[^\\\r\n""'<>;|*?:]*\\)*(?:[^\\\r\n""'<>;|*?:]*?\.\w+(?!\w)|[^\s""'<>;|*?]*)")]
    private static partial Regex Paths();

    [GeneratedRegex(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b")]
    private static partial Regex Guids();
}
