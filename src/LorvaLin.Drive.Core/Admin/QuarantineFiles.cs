using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.Core.Admin;

/// <summary>
/// Dateiseitige Teile von Bergung und Verwerfen. Geprüft wird gegen das Manifest im
/// Quarantäneverzeichnis selbst.
/// </summary>
public static class QuarantineFiles
{
    /// <summary>
    /// Kopiert und prüft, ob die Kopie ihrem Original entspricht.
    /// </summary>
    public static (string Sha256, string QuickXor) CopyVerified(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The source is hashed before the copy, so a source that changes during the copy makes the
        // check fail.
        var (sha, xor) = Hashes(source);
        // Erst unter einem temporären Namen schreiben, dann umbenennen: ein Abbruch
        // hinterlässt höchstens eine .tmp-Datei.
        File.Copy(source, target + ".tmp", overwrite: true);
        // With overwrite off, an existing target makes the move throw and the .tmp file stays
        // behind.
        File.Move(target + ".tmp", target, overwrite: false);
        var (sha2, xor2) = Hashes(target);
        if (sha != sha2 || xor != xor2)
        {
            throw new IOException("Prüfsumme der Kopie weicht ab: " + target);
        }
        return (sha, xor);
    }

    public static (string Sha256, string QuickXor) Hashes(string path)
    {
        using var stream = File.OpenRead(path);
        var sha = Convert.ToHexString(SHA256.HashData(stream));
        // HashData reads to the end of the stream; without rewinding, quickXorHash would see zero
        // bytes.
        stream.Position = 0;
        var xor = QuickXorHash.OfStream(stream);
        return (sha, xor);
    }

    /// <summary>
    /// Freier Platz am Volume des Quarantäneverzeichnisses. <c>null</c> bei einer
    /// UNC-Freigabe oder wenn das Volume nicht abgefragt werden kann.
    /// </summary>
    public static long? FreeBytes(string directory)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(directory));
            // A UNC root starts with two backslashes; DriveInfo only takes drive roots, so those
            // return null.
            if (root is null || root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return null;
            }
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Löscht das Quarantäneverzeichnis vollständig. Die Zahl kommt aus dem Manifest,
    /// die bestätigte kommt vom Menschen - beide müssen übereinstimmen.
    /// </summary>
    public static AdminResult Delete(string directory, int confirmedCount, string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return AdminResult.Fail("Begründung fehlt.");
        }

        var manifestPath = Path.Combine(directory, QuarantineManifest.FileName);
        if (!File.Exists(manifestPath))
        {
            return AdminResult.Fail("Kein Manifest gefunden – das ist keine Quarantäne von LorvaLin.Drive.");
        }

        var manifest = QuarantineManifest.Load(directory);
        // Only entries that still have a file count, the same set whose sizes are summed below.
        var actual = manifest.WithContent.Count();
        if (actual != confirmedCount)
        {
            return AdminResult.Fail($"Die Anzahl stimmt nicht (bestätigt {confirmedCount}, in der Quarantäne {actual}). Abgebrochen, nichts gelöscht.");
        }

        var bytes = manifest.WithContent.Sum(e => e.Size);
        // The whole directory goes, including the manifest and any file not listed in it. Bytes
        // are manifest sizes, not measured on disk.
        Directory.Delete(directory, recursive: true);
        return new AdminResult(true, null, actual, bytes, directory);
    }

    public static bool ConfirmationMatches(string? typed, int count)
        => string.Equals(typed?.Trim(), "VERWERFEN " + count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
}

public sealed record AdminResult(bool Ok, string? Error, int Count, long Bytes, string? Directory, int Skipped = 0)
{
    /// <summary>
    /// A failure always carries zero counts and no directory.
    /// </summary>
    public static AdminResult Fail(string error) => new(false, error, 0, 0, null, 0);
}
