/*
 * Computes a SHA-256 digest as hex, a QuickXorHash and the byte count, either from an in-memory
 * array or by streaming a file once through both hashes in 1 MiB chunks.
 */
using System.IO;
using System.Security.Cryptography;

namespace LorvaLin.Drive.Stresstest;

/// <summary>SHA256 (Projektkonvention) und QuickXorHash (Microsoft-Vergleich) einer Datei.</summary>
internal readonly record struct Hashes(string Sha256, string QuickXor, long Size)
{
    public static Hashes Of(byte[] data) => new(
        Convert.ToHexString(SHA256.HashData(data)),
        QuickXorHash.Of(data),
        data.Length);

    public static Hashes OfFile(string path)
    {
        // Sharing read, write and delete lets the file be hashed while another process still has
        // it open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 1024 * 1024, FileOptions.SequentialScan);
        return OfStream(stream);
    }

    public static Hashes OfStream(Stream s)
    {
        using var sha = SHA256.Create();
        using var qx = new QuickXorHash();
        var buffer = new byte[1024 * 1024];
        long total = 0;
        int n;
        while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
        {
            sha.TransformBlock(buffer, 0, n, null, 0);
            qx.TransformBlock(buffer, 0, n, null, 0);
            total += n;
        }
        // Both hashes are finalized with an empty block; the QuickXor result is Base64, the
        // SHA-256 result uppercase hex.
        sha.TransformFinalBlock([], 0, 0);
        qx.TransformFinalBlock([], 0, 0);
        return new Hashes(Convert.ToHexString(sha.Hash!), Convert.ToBase64String(qx.Hash!), total);
    }
}
