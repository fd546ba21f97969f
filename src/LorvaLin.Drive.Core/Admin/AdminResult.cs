/*
 * Describes one quarantine run through header fields and per-file entries. Save writes it to the
 * quarantine directory twice: as indented JSON that Load reads back, and as a semicolon-separated
 * CSV. Save creates the directory first. WithContent keeps only the entries whose File is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace LorvaLin.Drive.Core.Admin;

/// <summary>
/// Das Manifest liegt neben der Quarantäne und kann auf jedem Host gelesen werden.
/// </summary>
public sealed record QuarantineManifest(
    DateTime CreatedUtc,
    string Host,
    int Session,
    string AdminSid,
    string Reason,
    string Mode,
    IReadOnlyList<QuarantineEntry> Entries)
{
    public const string FileName = "manifest.json";
    public const string CsvName = "manifest.csv";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        // The JSON is written as UTF-8 without a byte order mark, while the CSV below gets one.
        File.WriteAllText(Path.Combine(directory, FileName), JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));

        var csv = new StringBuilder(
            "Originalpfad;Laufwerk;Vorgang;Größe;SHA-256;quickXorHash;Alter (Tage);Letzter Fehler;Datei in der Quarantäne;Host;Grund\r\n");
        foreach (var e in Entries)
        {
            // The age column is the whole days between the manifest's CreatedUtc and the entry's
            // SinceUtc, truncated toward zero, so 2.9 days becomes 2.
            csv.Append(string.Join(';',
                Quote(e.OriginalPath), Quote(e.DriveLetter), Quote(e.Operation),
                e.Size.ToString(CultureInfo.InvariantCulture), Quote(e.Sha256), Quote(e.QuickXor),
                ((int)(CreatedUtc - e.SinceUtc).TotalDays).ToString(CultureInfo.InvariantCulture),
                Quote(e.LastError), Quote(e.File), Quote(e.Host), Quote(e.Reason)))
              .Append("\r\n");
        }
        File.WriteAllText(Path.Combine(directory, CsvName), csv.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// A file that deserializes to null, such as the JSON literal null, raises
    /// InvalidDataException. Errors from reading the file pass through unchanged.
    /// </summary>
    public static QuarantineManifest Load(string directory)
        => JsonSerializer.Deserialize<QuarantineManifest>(File.ReadAllText(Path.Combine(directory, FileName)), Json)
           ?? throw new InvalidDataException("Manifest leer.");

    /// <summary>Nur die Zeilen, für die noch etwas zu bergen ist.</summary>
    public IEnumerable<QuarantineEntry> WithContent => Entries.Where(e => e.File is not null);

    /// <summary>
    /// Every text field is wrapped in double quotes so that semicolons inside paths stay in one
    /// column. Inner quotes are doubled, so a"b becomes "a""b", and null becomes an empty quoted
    /// field.
    /// </summary>
    internal static string Quote(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"", System.StringComparison.Ordinal) + "\"";
}
