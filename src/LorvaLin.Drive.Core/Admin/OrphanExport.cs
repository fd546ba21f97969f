/*
 * Finds per-user cache folders named like an SID that no active SID claims and that still hold
 * .dat files under ungesendet or a journal.db, and copies one such folder to a share. FindOrphans
 * only reports; Export writes into shareRoot\sid\host. Both use Unsent, so the file set that is
 * counted is the same one that is exported. Export ends with an export.json manifest in the target
 * and a timestamped note in the source folder, and LoadManifest reads that manifest back.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace LorvaLin.Drive.Core.Admin;

public static class OrphanExport
{
    /// <summary>
    /// Serialized to export.json; LegacyJournal is true exactly when journal.db existed in the
    /// source folder, and Files lists only the unsent .dat files, not the copies under alt.
    /// </summary>
    public sealed record ExportManifest(
        DateTime CreatedUtc, string Host, string Sid,
        IReadOnlyList<ExportFile> Files, bool LegacyJournal);

    public sealed record ExportFile(string RelativePath, long Size, string Sha256);

    public const string ManifestName = "export.json";

    /// <summary>
    /// Benutzerordner unter <paramref name="cacheRoot"/> ohne zugehörige aktive SID,
    /// in denen ungesendete Inhalte oder ein Journal liegen. Reine Bestandsaufnahme,
    /// nichts wird geändert.
    /// </summary>
    public static IReadOnlyList<(string Sid, int Files, long Bytes, bool HasJournal)> FindOrphans(
        string cacheRoot, IReadOnlySet<string> activeSids)
    {
        var result = new List<(string, int, long, bool)>();
        if (!Directory.Exists(cacheRoot)) return result;
        foreach (var dir in Directory.EnumerateDirectories(cacheRoot))
        {
            var sid = Path.GetFileName(dir);
            // Ordner, deren Name keine Benutzer-SID ist, sind keine Waisenkinder.
            if (!sid.StartsWith("S-1-5-", StringComparison.Ordinal) || activeSids.Contains(sid)) continue;
            // Materialized once because both the count and the byte sum below enumerate it.
            var unsent = Unsent(dir).ToList();
            var journal = File.Exists(System.IO.Path.Combine(dir, "journal.db"));
            // A folder with neither unsent files nor journal.db is skipped, so every reported
            // entry has Files > 0 or HasJournal true.
            if (unsent.Count > 0 || journal)
                result.Add((sid, unsent.Count, unsent.Sum(f => new FileInfo(f).Length), journal));
        }
        return result;
    }

    private static IEnumerable<string> Unsent(string userRoot)
    {
        // Searches recursively for *.dat only; a missing folder gives an empty sequence, so
        // callers need no existence check.
        var folder = Path.Combine(userRoot, "ungesendet");
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.dat", SearchOption.AllDirectories)
            : [];
    }

    /// <summary>
    /// Kopiert die ungesendeten Inhalte mit verifizierter Prüfsumme nach
    /// <paramref name="shareRoot"/>\{sid}\{host}\ungesendet\, bei einem Journal bis 0.6.x
    /// dazu Journal und write-Ordner unter alt\, und schreibt ein Manifest.
    /// </summary>
    public static AdminResult Export(string userRoot, string sid, string host, string shareRoot)
    {
        // Target is shareRoot\sid\host, so exports of the same SID from different hosts stay
        // apart.
        var target = System.IO.Path.Combine(shareRoot, sid, host);
        var files = new List<ExportFile>();
        long bytes = 0;
        try
        {
            var unsent = System.IO.Path.Combine(userRoot, "ungesendet");
            foreach (var file in Unsent(userRoot))
            {
                var sha = QuarantineFiles.CopyVerified(
                    file, System.IO.Path.Combine(target, "ungesendet", System.IO.Path.GetRelativePath(unsent, file))).Item1;
                // Size is read from the source after the copy and goes into the byte total
                // reported in the result and the note.
                var size = new FileInfo(file).Length;
                files.Add(new ExportFile(System.IO.Path.GetRelativePath(unsent, file), size, sha));
                bytes += size;
            }
            var legacy = System.IO.File.Exists(System.IO.Path.Combine(userRoot, "journal.db"));
            if (legacy)
            {
                // The -wal and -shm files are copied only if present, while journal.db alone
                // decides the legacy flag.
                foreach (var name in new[] { "journal.db", "journal.db-wal", "journal.db-shm" })
                {
                    var src = System.IO.Path.Combine(userRoot, name);
                    if (System.IO.File.Exists(src))
                        QuarantineFiles.CopyVerified(src, System.IO.Path.Combine(target, "alt", name));
                }
                var legacyLogs = System.IO.Path.Combine(userRoot, "write");
                if (System.IO.Directory.Exists(legacyLogs))
                    foreach (var src in System.IO.Directory.EnumerateFiles(legacyLogs, "*", System.IO.SearchOption.AllDirectories))
                        QuarantineFiles.CopyVerified(src, System.IO.Path.Combine(target, "alt", "write", System.IO.Path.GetRelativePath(legacyLogs, src)));
            }
            // The manifest is written only after every copy above finished without an exception.
            var manifest = new ExportManifest(DateTime.UtcNow, host, sid, files, legacy);
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(target, ManifestName),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
            // Hinweis am Ursprung; so weiß ein später sichtender
            // Laufwerksinhaber, dass die Dateien exportiert wurden.
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(userRoot, "EXPORTIERT-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".txt"),
                $"Ungesendete Inhalte exportiert nach {target}: {files.Count} Dateien, {bytes:N0} Bytes"
                + $"{(legacy ? ", dazu Journal bis 0.6.x unter alt" : "")}. Die Dateien hier bleiben unverändert erhalten.\r\n");
            // The reported count and bytes cover the unsent files only; files copied under alt are
            // not counted.
            return new AdminResult(true, null, files.Count, bytes, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only IO, access and argument errors become a failed result; any other exception
            // propagates to the caller.
            return AdminResult.Fail($"Export fehlgeschlagen ({ex.Message}); am Host wurde nichts verändert, bereits kopierte Dateien liegen unter {target}.");
        }
    }

    /// <summary>
    /// A JSON body of null deserializes to null and is turned into InvalidDataException.
    /// </summary>
    public static ExportManifest LoadManifest(string hostDir) =>
        JsonSerializer.Deserialize<ExportManifest>(System.IO.File.ReadAllText(
            System.IO.Path.Combine(hostDir, ManifestName))) ?? throw new System.IO.InvalidDataException("Export-Manifest leer.");
}
