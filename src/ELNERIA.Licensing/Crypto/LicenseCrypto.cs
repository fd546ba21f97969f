using System.Security.Cryptography;

namespace ELNERIA.Licensing.Crypto
{
    /// <summary>
    /// ECDSA P-256 (secp256r1, FIPS 186-4) mit SHA-256. Das Format ist die P1363-Form mit festen
    /// Feldern, also genau zweimal 32 Byte Big-Endian ohne ASN.1-Umhüllung.
    /// </summary>
    public static class LicenseCrypto
    {
        /// <summary>Länge einer Signatur im Schlüsselformat; andere Längen werden ohne Prüfung verworfen.</summary>
        public const int SignatureLength = 64;

        public static byte[] Sign(ReadOnlySpan<byte> data, ECDsa privateKey) =>
            privateKey.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        /// <summary>
        /// A signature of the wrong length, including a DER-encoded one, returns false before the
        /// platform verifier is reached.
        /// </summary>
        public static bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, ECDsa publicKey) =>
            signature.Length == SignatureLength
            && publicKey.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        /// <summary>
        /// New keys are P-256, which matches the 256-bit size checks applied on import.
        /// </summary>
        public static ECDsa CreateKeyPair() => ECDsa.Create(ECCurve.NamedCurves.nistP256);
    }
}
