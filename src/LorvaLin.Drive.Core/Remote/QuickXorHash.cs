/*
 * Computes a 160-bit XOR checksum. HashCore folds each input byte into three ulong cells at a bit
 * position that moves 11 bits per byte and wraps every 160 bits. _shift and _length carry that
 * position and the byte count from one chunk to the next. HashFinal packs the cells into 20
 * little-endian bytes and XORs the length over the last eight. The static helpers return the
 * result as Base64, which is 28 characters for 20 bytes.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LorvaLin.Drive.Core.Remote;

/// <summary>
/// Microsoft-QuickXorHash (160 Bit, Länge Little-Endian in die letzten acht Bytes eingemischt).
/// Rotation um elf Bit weiter je Byte, Ergebnis als Base64.
/// </summary>
public sealed class QuickXorHash : HashAlgorithm
{
    private const int Width = 160;
    private const int Shift = 11;

    private long _length;
    private int _shift;
    /// <summary>
    /// The 160-bit state uses 64 + 64 + 32 bits across three cells, and only the low 32 bits of the
    /// last cell reach the result. Initialize rebuilds this array because the constructor does not
    /// call it.
    /// </summary>
    private ulong[] _cells = new ulong[Width / 64 + 1];

    public QuickXorHash() { HashSizeValue = Width; }

    public override void Initialize()
    {
        _cells = new ulong[Width / 64 + 1];
        _length = 0;
        _shift = 0;
    }

    protected override void HashCore(byte[] data, int offset, int cbSize)
    {
        var index = _shift / 64;
        var bitIndex = _shift % 64;
        var loopSize = Math.Min(cbSize, Width);
        for (var n = 0; n < loopSize; n++)
        {
            var isLastCell = index == _cells.Length - 1;
            var bitsInData = isLastCell ? 32 : 64;
            if (bitIndex <= bitsInData - 8)
            {
                // Bytes that are 160 apart land on the same bit, because 160 × 11 is a multiple of
                // 160. One pass per offset n therefore covers the whole chunk, which is why
                // loopSize stops at 160.
                for (var i = offset + n; i < offset + cbSize; i += Width)
                    _cells[index] ^= (ulong)data[i] << bitIndex;
            }
            else
            {
                // This handles a byte that straddles two cells. At bitIndex 60 of a 64-bit cell,
                // the low 4 bits go to bits 60–63 and the high 4 bits go to bit 0 of the next
                // cell, wrapping from the last cell back to the first.
                byte b = 0;
                for (var i = offset + n; i < offset + cbSize; i += Width)
                    b ^= data[i];
                _cells[index] ^= (ulong)b << bitIndex;
                _cells[isLastCell ? 0 : index + 1] ^= (ulong)b >> (bitsInData - bitIndex);
            }
            bitIndex += Shift;
            while (bitIndex >= bitsInData)
            {
                index = isLastCell ? 0 : index + 1;
                bitIndex -= bitsInData;
                isLastCell = index == _cells.Length - 1;
                bitsInData = isLastCell ? 32 : 64;
            }
        }
        // Taking cbSize % Width first keeps the product small. For example, 3 bytes starting from
        // 0 leave _shift at 33.
        _shift = (int)((_shift + Shift * (cbSize % Width)) % Width);
        _length += cbSize;
    }

    protected override byte[] HashFinal()
    {
        var result = new byte[Width / 8];
        BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(0, 8), _cells[0]);
        BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(8, 8), _cells[1]);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(16, 4), (uint)_cells[2]);
        Span<byte> lengthBytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(lengthBytes, _length);
        for (var i = 0; i < 8; i++)
            result[12 + i] ^= lengthBytes[i];
        return result;
    }

    public static string Of(ReadOnlySpan<byte> data)
    {
        using var h = new QuickXorHash();
        return Convert.ToBase64String(h.ComputeHash(data.ToArray()));
    }

    public static string OfStream(Stream stream)
    {
        using var h = new QuickXorHash();
        return Convert.ToBase64String(h.ComputeHash(stream));
    }

    public static string OfFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        return OfStream(stream);
    }
}
