using System.IO;

namespace LorvaLin.Drive.Stresstest;

/// <summary>Sicherheitssperre: stellt sicher, dass das Werkzeug nur in einem als Testziel markierten Ziel arbeitet.</summary>
internal static class SafetyLock
{
    /// <summary>Kennzeichen, das die Ziel-URL enthalten muss.</summary>
    public const string SiteMarker = "CTD-Stresstest";

    /// <summary>Markierungsdatei, die im Stamm des Ziels liegen muss.</summary>
    public const string MarkerFile = "_STRESSTEST-ZIEL.txt";

    /// <summary>Name des Arbeitsordners, unter dem die Läufe liegen.</summary>
    public const string WorkRoot = "_stress";

    /// <summary>Prüft die Ziel-URL und die Markierungsdatei im Stamm. Rückgabe: die Fehlermeldung oder null.</summary>
    public static string? Check(string? targetUrl, string root)
    {
        if (string.IsNullOrWhiteSpace(targetUrl))
        {
            return "Keine Ziel-URL angegeben (--ziel-url).";
        }
        // The URL is decoded first so the marker still matches when it is percent-encoded.
        var decoded = Uri.UnescapeDataString(targetUrl);
        if (!decoded.Contains(SiteMarker, StringComparison.OrdinalIgnoreCase))
        {
            return $"Die Ziel-URL enthält nicht „{SiteMarker}“: {targetUrl}";
        }
        if (!File.Exists(Path.Combine(root, MarkerFile)))
        {
            return $"Im Stamm von {root} fehlt die Markierungsdatei „{MarkerFile}“.";
        }
        return null;
    }

    /// <summary>Prüft einen Ordner für einen Trockenlauf und legt ihn an, falls er noch fehlt.</summary>
    public static string? CheckDryRun(string folder)
    {
        // Only a folder that does not exist yet gets a marker file written. An existing folder
        // without a marker is refused, so no foreign folder ever becomes a target.
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, MarkerFile), "Trockenlauf des LorvaLin.Drive-Stresstests.\r\n");
            return null;
        }
        return File.Exists(Path.Combine(folder, MarkerFile))
            ? null
            : $"Der Ordner {folder} existiert, enthält aber keine Markierungsdatei „{MarkerFile}“. Für einen Trockenlauf einen neuen Ordner angeben.";
    }

    /// <summary>Ob ein Pfad unter dem Arbeitsordner eines laufenden Tests liegt.</summary>
    public static bool IsInsideRun(string runRoot, string path)
    {
        // The trailing backslash keeps "…\run1" from matching "…\run10". GetFullPath resolves ".."
        // segments before comparing.
        var boundary = Path.GetFullPath(runRoot).TrimEnd('\\') + "\\";
        return Path.GetFullPath(path).StartsWith(boundary, StringComparison.OrdinalIgnoreCase)
            && boundary.Contains(@"\" + WorkRoot + @"\", StringComparison.OrdinalIgnoreCase);
    }
}
