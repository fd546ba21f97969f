using System.IO.Compression;

namespace LorvaLin.Drive.Stresstest;

/// <summary>
/// Vergleich einer Datei mit ihrer Erwartung: QuickXorHash und Größe wie
/// Microsoft Graph; OOXML zusätzlich inhaltlich – alle Inhaltsteile der Erwartung müssen
/// unverändert vorhanden sein, Paketteile zählen nicht.
/// </summary>
internal static class ContentCompare
{
    public enum Result { Equal, PropertiesOnly, Different }

    /// <summary>Word/Excel/PowerPoint-Formate – nur deren Teile gelten als Inhalt, der Rest als Nebeneffekt.</summary>
    public static bool IsOpenXmlName(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext is ".docx" or ".docm" or ".dotx" or ".dotm" or ".xlsx" or ".xlsm" or ".xltx" or ".xltm"
            or ".pptx" or ".pptm" or ".potx" or ".ppsx" or ".vsdx";
    }

    /// <summary>Paketteile, die Word/Office beim Schließen eigenmächtig anlegen (nie Inhalt).</summary>
    public static bool IsPackagingPart(string entry) =>
        string.Equals(entry, "[Content_Types].xml", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(entry, "_rels/.rels", StringComparison.OrdinalIgnoreCase) ||
        entry.StartsWith("docProps/", StringComparison.OrdinalIgnoreCase) ||
        entry.StartsWith("customXml/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Jeder Inhaltsteil der Erwartung liegt mit gleicher Länge und CRC32 auch in der tatsächlichen Datei.</summary>
    public static bool OpenXmlEquivalent(string expectedPath, string actualPath)
    {
        try
        {
            using var a = ZipFile.OpenRead(expectedPath);
            using var b = ZipFile.OpenRead(actualPath);
            var bb = new Dictionary<string, (long Length, uint Crc)>(StringComparer.Ordinal);
            foreach (var entry in b.Entries)
                bb[entry.FullName] = (entry.Length, entry.Crc32);
            return a.Entries.Where(e => !IsPackagingPart(e.FullName)).All(e =>
                bb.TryGetValue(e.FullName, out var o) && o.Length == e.Length && o.Crc == e.Crc32);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException)
        {
            return false;  // kein lesbarer Zip – wie „anders“
        }
    }

    public static Result Compare(ExpectedFile expected, Hashes actual, string? actualPath)
    {
        if (string.Equals(expected.QuickXor, actual.QuickXor, StringComparison.Ordinal) && expected.Size == actual.Size)
            return Result.Equal;
        if (expected.OpenXml && expected.Shadow != null && actualPath != null
            && File.Exists(expected.Shadow) && OpenXmlEquivalent(expected.Shadow, actualPath))
            return Result.PropertiesOnly;
        return Result.Different;
    }
}
