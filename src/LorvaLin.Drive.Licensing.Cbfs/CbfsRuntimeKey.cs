using System;
using System.Linq;

namespace LorvaLin.Drive.Core.Licensing;

/// <summary>
/// Prüft und enthüllt den eingebetteten CBFS-Key. Das Gegenstück zu
/// <c>tools\New-CbfsKeyFile.ps1</c>; <b>Masken und Maskenformel müssen mit dem
/// PowerShell-Skript übereinstimmen</b> — ein einziges abweichendes Byte
/// unterscheidet sich in der Ausgabe nicht von einem falschen Schlüssel.
/// </summary>
public static class CbfsRuntimeKey
{
    public const string MissingMessage =
        "Kein Runtime-Schlüssel einkompiliert. Dieser Build ist ohne CBFS-Lizenzschlüssel erstellt worden " +
        "und kann keine Laufwerke einbinden und den Treiber nicht installieren. " +
        "Entwickler: tools\\New-CbfsKeyFile.ps1 ausführen und neu bauen.";

    public const string StatusValid = "eingebettet (gültig)";
    public const string StatusInvalid = "eingebettet (ungültig)";
    public const string StatusMissing = "nicht eingebettet";

    /// <summary>Wird gesetzt, sobald der eingebettete Schlüssel abgewiesen wurde;
    /// <see cref="Status"/> meldet ihn danach als ungültig.</summary>
    private static volatile bool _rejected;

    /// <summary>Meldet, dass der eingebettete Schlüssel abgewiesen wurde.
    /// „Gültig“ heißt sonst nur Form (<see cref="IsPlausible"/>).</summary>
    public static void ReportRejected() => _rejected = true;

    /// <summary>Erkennt Lizenzfehler am Wortteil „license“ in der Meldung
    /// (ohne Berücksichtigung der Groß-/Kleinschreibung).</summary>
    public static bool IsLicenseError(Exception ex) =>
        ex.Message.Contains("license", StringComparison.OrdinalIgnoreCase);

    // 29 Bytes — XOR-Maske `A` (Verschleierung gegen einfaches Auslesen der
    // Binärdatei, keine kryptografische Geheimhaltung).
    private static ReadOnlySpan<byte> MaskA => new byte[]
        { 0x56, 0xd8, 0x09, 0xef, 0xf9, 0xd6, 0xbb, 0xfa, 0x6a, 0x52, 0x7d, 0xa4, 0x5a, 0xd5, 0x01, 0x30,
          0x1a, 0x5c, 0xc6, 0x3d, 0x08, 0x25, 0x08, 0xa0, 0x0b, 0x3b, 0x83, 0x8c, 0x41 };

    /// <summary>
    /// An empty array means no key was compiled in, and Reveal then returns null without decoding.
    /// </summary>
    public static bool IsEmbedded => EmbeddedData.Length > 0;

    /// <summary>
    /// Invalid when the key was rejected or fails the form check. The form check is computed once,
    /// so after that only ReportRejected can move the status from valid to invalid.
    /// </summary>
    public static string Status => IsEmbedded ? (_rejected || !Plausible.Value ? StatusInvalid : StatusValid) : StatusMissing;

    /// <summary>Enthüllt den eingebetteten Schlüssel; <c>null</c>, wenn keiner
    /// einkompiliert ist.</summary>
    internal static string? Reveal() => IsEmbedded ? Decode(EmbeddedData) : null;

    /// <summary>Dekodiert ein mit <see cref="Encode"/> verschleiertes Byte-Array;
    /// der Zwischenpuffer wird danach geleert.</summary>
    internal static string Decode(ReadOnlySpan<byte> data)
    {
        char[] chars = new char[data.Length];
        // For i = 10 the mask combines MaskA[10], B[70 % B.Length] and (317 & 0xff) = 61.
        for (int i = 0; i < data.Length; i++)
            chars[i] = (char)(data[i] ^ Mask(i));

        string key = new(chars);
        // The string holds its own copy of the characters, so clearing the buffer here leaves the
        // returned key intact.
        Array.Clear(chars);

        return key;
    }

    /// <summary>Verschleiert den Schlüssel je Zeichen per XOR mit <see cref="Mask"/>.
    /// Klartext-Schlüssel nie serialisieren/protokollieren.</summary>
    internal static byte[] Encode(string key)
    {
        byte[] data = new byte[key.Length];
        for (int i = 0; i < key.Length; i++)
            data[i] = (byte)(key[i] ^ Mask(i));
        return data;
    }

    /// <summary>Maskenbyte an Position <paramref name="i"/>: Maske A (zyklisch) XOR
    /// Maske B an Position i·7 (zyklisch) XOR ((i·31 + 7) &amp; 0xff); für Encode und
    /// Decode gleich.</summary>
    private static byte Mask(int i) => (byte)(MaskA[i % MaskA.Length] ^ LicenseMask.B[(i * 7) % LicenseMask.B.Length] ^ ((i * 31 + 7) & 0xff));

    /// <summary>Formfilter — mindestens 32 Zeichen, nur druckbare ASCII-Zeichen ohne
    /// Leerzeichen; kein Schutz gegen einen gültig geformten, aber falschen Schlüssel.</summary>
    internal static bool IsPlausible(string? key) => key is { Length: >= 32 } && key.All(c => c > 32 && c < 127);
    /// <summary>
    /// Evaluated on first access only, so the key is decoded at most once for the status. Status
    /// reads it only when a key is embedded.
    /// </summary>
    private static readonly Lazy<bool> Plausible = new(() => IsPlausible(Reveal()));

    /// <summary>Verschleierter Schlüssel, erzeugt von <c>tools\New-CbfsKeyFile.ps1</c>;
    /// leer, solange kein Schlüssel einkompiliert ist.</summary>
    private static ReadOnlySpan<byte> EmbeddedData => new byte[] { };
}
