/*
 * Builds and parses license keys in the form "UBL1.<payload>.<signature>". Sign serializes the
 * payload with LicenseJson and encodes it with Base64Url. It then signs the ASCII text of prefix
 * and payload through LicenseCrypto and appends the signature. TryParse strips whitespace, checks
 * prefix, structure, encoding and content in that order, and reports the first failure as a
 * KeyFormatError. Signature checking is a separate step through ParsedLicenseKey.VerifySignature
 * and needs a public key, for example from a KeyRing.
 */
using System.Text;
using ELNERIA.Licensing.Crypto;
using ELNERIA.Licensing.Model;

namespace ELNERIA.Licensing.Format
{
    /// <summary>
    /// These are the results of TryParse, and each one names the first check that failed.
    /// </summary>
    public enum KeyFormatError
    {
        None,
        Empty,
        WrongPrefix,
        BadStructure,
        BadEncoding,
        BadContent
    }

    /// <summary>
    /// Interne Form des JWS-Compact-Formats: drei base64url-Teile, die mit einem Punkt verknüpft
    /// sind. Der Präfix erkennt Schlüssel beim Einfügen und macht auch fremde Lizenzdateien auf den
    /// ersten Blick als fremd erkennbar.
    ///
    /// Signierte Bytes sind der ASCII-Text „UBL1.&lt;base64url-kodierte kanonische Nutzlast&gt;“, wie ihn
    /// <see cref="LicenseJson.Serialize"/> und <see cref="Base64Url.Encode"/> erzeugen.
    /// </summary>
    public static class LicenseKey
    {
        public const string Prefix = "UBL1";

        public static string Sign(LicensePayload payload, System.Security.Cryptography.ECDsa privateKey)
        {
            ArgumentNullException.ThrowIfNull(payload);
            ArgumentNullException.ThrowIfNull(privateKey);

            // The body is pure ASCII, since it is the prefix, a dot and base64url characters, so
            // ASCII encoding loses nothing.
            var body = Prefix + "." + Base64Url.Encode(LicenseJson.Serialize(payload));
            var signature = LicenseCrypto.Sign(Encoding.ASCII.GetBytes(body), privateKey);
            return body + "." + Base64Url.Encode(signature);
        }

        /// <summary>Zeilenumbrüche und Leerraum vom Einfügen sind nicht Teil des Schlüssels.</summary>
        public static string Compact(string key) => string.Concat(key.Where(c => !char.IsWhiteSpace(c)));

        public static bool LooksLikeUbl1(string key) =>
            key is not null && Compact(key).StartsWith(Prefix + ".", StringComparison.Ordinal);

        /// <summary>Zerlegt ohne Signaturprüfung.</summary>
        public static KeyFormatError TryParse(string key, out ParsedLicenseKey? parsed)
        {
            parsed = null;
            // Whitespace-only input counts as empty, because Compact would remove all of it.
            if (string.IsNullOrWhiteSpace(key))
            {
                return KeyFormatError.Empty;
            }

            var compact = Compact(key);
            // Any extra dot yields more than three parts and is rejected below as BadStructure.
            var parts = compact.Split('.');
            // The prefix is checked before the structure, so text without a dot, such as "abc",
            // reports WrongPrefix.
            if (!string.Equals(parts[0], Prefix, StringComparison.Ordinal))
            {
                return KeyFormatError.WrongPrefix;
            }
            if (parts.Length != 3 || parts[1].Length == 0 || parts[2].Length == 0)
            {
                return KeyFormatError.BadStructure;
            }

            byte[] payloadBytes;
            byte[] signature;
            try
            {
                payloadBytes = Base64Url.Decode(parts[1]);
                signature = Base64Url.Decode(parts[2]);
            }
            catch (FormatException)
            {
                return KeyFormatError.BadEncoding;
            }

            LicensePayload payload;
            try
            {
                // Errors from JSON, timestamp parsing or enum conversion all count as bad content,
                // not as a failure of the caller.
                payload = LicenseJson.Deserialize(payloadBytes);
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException
                                                        or FormatException
                                                        or InvalidOperationException
                                                        or NotSupportedException)
            {
                return KeyFormatError.BadContent;
            }

            // These checks reject JSON that parses but lacks the required fields or carries an
            // unexpected version.
            if (payload.Version != 1 || string.IsNullOrWhiteSpace(payload.Kid) || string.IsNullOrWhiteSpace(payload.Product)
                || payload.Revision < 1 || payload.LicenseId == Guid.Empty)
            {
                return KeyFormatError.BadContent;
            }

            // The signed part is rebuilt from the received text rather than by reserializing, so
            // verification covers exactly the bytes in the key.
            parsed = new ParsedLicenseKey(compact, parts[0] + "." + parts[1], signature, payload);
            return KeyFormatError.None;
        }
    }

    /// <summary>
    /// Only TryParse creates instances, because the constructor is internal.
    /// </summary>
    public sealed class ParsedLicenseKey
    {
        internal ParsedLicenseKey(string compact, string body, byte[] signature, LicensePayload payload)
        {
            Compact = compact;
            SignedPart = body;
            Signature = signature;
            Payload = payload;
        }

        public string Compact { get; }
        /// <summary>
        /// Der signierte Text „UBL1.&lt;Nutzlast&gt;“, geprüft als ASCII-Bytes.
        /// </summary>
        public string SignedPart { get; }
        /// <summary>
        /// The decoded length is not checked here. LicenseCrypto.Verify returns false for any
        /// signature that is not 64 bytes.
        /// </summary>
        public byte[] Signature { get; }
        public LicensePayload Payload { get; }

        public bool VerifySignature(System.Security.Cryptography.ECDsa publicKey) =>
            LicenseCrypto.Verify(System.Text.Encoding.ASCII.GetBytes(SignedPart), Signature, publicKey);
    }
}
