using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.FileSystem.Write;

/// <summary>
/// Upload-Verifikation: Einordnung der Dateiart und Vergleich von
/// Office-Paketen mit der Serverkopie.
/// </summary>
public static class UploadVerifier
{
    public enum FileKind { Strict, OfficeOpenXml, OfficeBinary }

    private static readonly HashSet<string> OpenXml = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".docm", ".dotx", ".dotm", ".xlsx", ".xlsm", ".xltx", ".xltm", ".xlsb",
        ".xlam", ".pptx", ".pptm", ".potx", ".potm", ".ppsx", ".ppsm", ".vsdx", ".vsdm",
        ".vstx", ".vstm", ".vssx", ".vssm",
    };

    private static readonly HashSet<string> Binary = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".dot", ".xls", ".xlt", ".xla", ".ppt", ".pot", ".pps", ".vsd", ".vss",
        ".vst", ".mpp", ".pub",
    };

    public static FileKind Classify(string fileName)
    {
        string extension = Path.GetExtension(fileName);
        if (OpenXml.Contains(extension)) return FileKind.OfficeOpenXml;
        if (Binary.Contains(extension)) return FileKind.OfficeBinary;
        return FileKind.Strict;
    }

    /// <summary>
    /// Verpackungsteile ([Content_Types].xml, _rels/.rels, docProps/*,
    /// customXml/*) — sie zählen beim Vergleich nicht als abweichend.
    /// </summary>
    public static bool IsPackagingPart(string entry) =>
        string.Equals(entry, "[Content_Types].xml", StringComparison.OrdinalIgnoreCase)
        || string.Equals(entry, "_rels/.rels", StringComparison.OrdinalIgnoreCase)
        || entry.StartsWith("docProps/", StringComparison.OrdinalIgnoreCase)
        || entry.StartsWith("customXml/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Beide Pakete öffnen und die inhaltstragenden Teile nach
    /// Länge und CRC vergleichen.</summary>
    public static OpenXmlComparison CompareOpenXml(string localPath, string remotePath)
    {
        try
        {
            using var local = ZipFile.OpenRead(localPath);
            using var remote = ZipFile.OpenRead(remotePath);
            var server = new Dictionary<string, (long Length, uint Crc)>(StringComparer.Ordinal);
            foreach (var entry in remote.Entries) server[entry.FullName] = (entry.Length, entry.Crc32);
            var localNames = new HashSet<string>(StringComparer.Ordinal);
            string? difference = null;
            foreach (var entry in local.Entries)
            {
                localNames.Add(entry.FullName);
                if (difference is not null || IsPackagingPart(entry.FullName)) continue;
                if (!server.TryGetValue(entry.FullName, out var theirs))
                    difference = entry.FullName + " fehlt in SharePoint";
                else if (theirs.Length != entry.Length || theirs.Crc != entry.Crc32)
                    difference = $"{entry.FullName} abweichend ({entry.Length:N0} › {theirs.Length:N0} Bytes)";
            }
            // Inhaltstragende Teile, die nur auf dem Server vorhanden sind.
            var serverOnly = server.Keys
                .Where(k => !localNames.Contains(k) && !IsPackagingPart(k))
                .OrderBy(k => k, StringComparer.Ordinal)
                .ToList();
            return new OpenXmlComparison(difference is null, serverOnly, difference);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
        {
            // Ein nicht lesbares Paket gilt als Abweichung.
            return new OpenXmlComparison(false, Array.Empty<string>(), "kein gültiges Office-Paket: " + ex.Message);
        }
    }

    /// <summary>Ergebnis des Paketvergleichs.</summary>
    /// <param name="Equal">Alle inhaltstragenden Teile entsprechen Länge+CRC.</param>
    /// <param name="ServerOnly">Inhaltstragende Teile, die nur auf dem Server
    /// vorhanden sind.</param>
    /// <param name="Difference">Erste gefundene Abweichung oder null.</param>
    public sealed record OpenXmlComparison(bool Equal, IReadOnlyList<string> ServerOnly, string? Difference);
}

/// <summary>Der Upload wurde angenommen, der Inhalt auf dem Server weicht
/// aber vom lokalen ab.</summary>
public sealed class ContentMismatchException(RemoteItem item, string local, string remote)
    : Exception($"Upload {item.Name} angenommen, Inhalt abweichend (lokal {local}, remote {remote})")
{
    public RemoteItem Item { get; } = item;
    public string LocalHash { get; } = local;
    public string RemoteHash { get; } = remote;
}
