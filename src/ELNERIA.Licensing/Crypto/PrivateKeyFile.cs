/*
 * Creates, stores and reloads the private signing key as a password-encrypted PKCS#8 PEM file, and
 * helps choose a kid for it. Generate checks the kid, refuses to overwrite an existing file, and
 * creates a fresh P-256 key pair. It encrypts the pair through Encrypt with the shared PBE
 * parameters and returns the file path together with the matching public key. Load and Decrypt
 * reverse this and turn every decryption or format failure into a single CryptographicException.
 */
using System.CodeDom.Compiler;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ELNERIA.Licensing.Crypto
{
    /// <summary>
    /// Der private Schlüssel liegt nur verschlüsselt auf der Platte: PKCS#8 mit PBES2, AES-256-CBC
    /// und PBKDF2-SHA256 mit 600'000 Iterationen.
    /// </summary>
    public static partial class PrivateKeyFile
    {
        public const int Iterations = 600_000;
        public const string Extension = ".p8.pem";
        public const int MinPasswordLength = 12;

        /// <summary>
        /// A single shared instance, so every file written by Encrypt uses the same algorithm, hash
        /// and iteration count.
        /// </summary>
        public static PbeParameters Parameters { get; } = new(
            PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, Iterations);

        /// <returns>Fehlermeldung oder null.</returns>
        public static string? ValidatePassword(ReadOnlySpan<char> password, ReadOnlySpan<char> repeat)
        {
            // The length check runs first. A password that is too short gets that message even
            // when the repeat also differs. Length counts UTF-16 chars.
            if (password.Length < MinPasswordLength)
            {
                return $"Das Kennwort muss mindestens {MinPasswordLength} Zeichen lang sein.";
            }
            if (!password.SequenceEqual(repeat))
            {
                return "Die beiden Kennwörter stimmen nicht überein.";
            }
            return null;
        }

        /// <summary>
        /// Schlägt einen freien kid aus dem letzten Teil des Produktcodes, dem Jahr und einem Buchstaben vor.
        /// </summary>
        public static string SuggestKid(string productCode, int year, IEnumerable<string> existingKids)
        {
            // Takes the last dot-separated segment of the product code. If there is no segment,
            // for example when the code is only dots, the whole code is used.
            var code = productCode.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? productCode;
            if (productCode.StartsWith("diag.", StringComparison.OrdinalIgnoreCase))
            {
                // For example "diag.net.scan" gives "diagscan", so the first candidate is
                // "diagscan-<year>a".
                code = "diag" + code;
            }
            // Existing kids are compared ignoring case, so "Scan-<year>a" also blocks
            // "scan-<year>a".
            var existing = new HashSet<string>(existingKids, StringComparer.OrdinalIgnoreCase);
            // At most 26 candidates are tried, with the letters a through z, before falling back.
            for (var letter = 'a'; letter <= 'z'; letter++)
            {
                var candidate = $"{code.ToLowerInvariant()}-{year}{letter}";
                if (!existing.Contains(candidate))
                {
                    return candidate;
                }
            }
            // The fallback appends a 32-digit hex GUID and keeps only the first 40 characters.
            return $"{code.ToLowerInvariant()}-{year}-{Guid.NewGuid():N}"[..40];
        }

        /// <summary>
        /// A first letter or digit is followed by 1 to 63 more characters, giving the 2 to 64
        /// characters named in Generate's message.
        /// </summary>
        [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{1,63}$")]
        private static partial Regex KidRegex();

        public static bool IsValidKid(string kid) => kid is not null && KidRegex().IsMatch(kid);

        public static string Encrypt(ECDsa key, ReadOnlySpan<char> password)
        {
            // Only the minimum length is enforced here. Comparing against a repeated entry is left
            // to ValidatePassword.
            if (password.Length < MinPasswordLength)
            {
                throw new ArgumentException($"Das Kennwort muss mindestens {MinPasswordLength} Zeichen lang sein.", nameof(password));
            }
            return key.ExportEncryptedPkcs8PrivateKeyPem(password, Parameters);
        }

        public static ECDsa Decrypt(string encryptedPem, ReadOnlySpan<char> password)
        {
            var key = ECDsa.Create();
            try
            {
                key.ImportFromEncryptedPem(encryptedPem, password);
                // Rejects keys whose size is not 256 bits even when they decrypt correctly. That
                // exception is also caught below and reported the same way.
                if (key.KeySize != 256)
                {
                    throw new CryptographicException("Der Schlüssel ist kein P-256-Schlüssel.");
                }
                return key;
            }
            catch (Exception exception) when (exception is CryptographicException or ArgumentException)
            {
                key.Dispose();
                // A wrong password and a damaged file produce the same message, because both
                // surface as these exception types.
                throw new CryptographicException("Der private Schlüssel konnte nicht entschlüsselt werden. Kennwort falsch oder Datei beschädigt.");
            }
        }

        /// <returns>Pfad der Datei und der öffentliche Schlüssel für den Produktschlüssel.</returns>
        public static (string Path, LicensePublicKey PublicKey) Generate(string directory, string kid, ReadOnlySpan<char> password)
        {
            if (!IsValidKid(kid))
            {
                throw new ArgumentException("Ungültiger kid. Erlaubt sind Buchstaben, Ziffern, Punkt, Minus und Unterstrich (2 bis 64 Zeichen).", nameof(kid));
            }

            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, kid + Extension);
            // This early check gives a clear message. FileMode.CreateNew below still refuses if
            // the file appears in the meantime.
            if (File.Exists(path))
            {
                throw new IOException($"Die Datei {path} existiert bereits und wird nicht überschrieben.");
            }

            // The private key is disposed when the method ends. The public PEM is exported from it
            // before that.
            using var key = LicenseCrypto.CreateKeyPair();
            var encrypted = Encrypt(key, password);
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(encrypted);
            }
            return (path, LicensePublicKey.FromEcdsa(kid, key));
        }

        public static ECDsa Load(string path, ReadOnlySpan<char> password) =>
            Decrypt(File.ReadAllText(path), password);
    }
}
