/*
 * Turns PEM-encoded public verification keys into ECDsa instances and keeps them in a ring, looked
 * up by kid. The KeyRing constructor converts every LicensePublicKey through CreateEcdsa up front,
 * so a bad or duplicate key fails construction rather than a later lookup. Alongside the keys, the
 * ring holds a set of revoked kids and at most one trial kid, which callers query separately from
 * Find. The ring owns every ECDsa it created, and Dispose releases them all.
 */
using System.Security.Cryptography;

namespace ELNERIA.Licensing.Crypto
{
    /// <summary>
    /// Öffentlicher Prüfschlüssel mit seinem kid im PEM-Format.
    /// </summary>
    public sealed record LicensePublicKey(string Kid, string PublicKeyPem)
    {
        /// <summary>
        /// Returns a new ECDsa that the caller owns and must dispose. It accepts only keys whose
        /// size is 256 bits.
        /// </summary>
        public ECDsa CreateEcdsa()
        {
            var key = ECDsa.Create();
            try
            {
                key.ImportFromPem(PublicKeyPem);
                if (key.KeySize != 256)
                {
                    throw new CryptographicException("Der Prüfschlüssel ist kein P-256-Schlüssel.");
                }
                return key;
            }
            catch (ArgumentException)
            {
                // ImportFromPem reports malformed or missing PEM as ArgumentException, and it is
                // rethrown as a CryptographicException that names the kid.
                key.Dispose();
                throw new CryptographicException($"Der Prüfschlüssel für kid „{Kid}“ ist kein gültiger öffentlicher Schlüssel im PEM-Format.");
            }
            catch
            {
                // This covers the size check and any other failure, so a half-built key is never
                // leaked.
                key.Dispose();
                throw;
            }
        }

        public static LicensePublicKey FromEcdsa(string kid, ECDsa key) =>
            new(kid, key.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>
    /// Öffentliche Schlüssel eines Produkts, die widerrufenen kids und der kid des Testschlüssels.
    /// </summary>
    public sealed class KeyRing : IDisposable
    {
        /// <summary>
        /// Kids are compared ordinally, so "Prod-A" and "prod-a" are two different keys.
        /// </summary>
        private readonly Dictionary<string, ECDsa> _keys = new(StringComparer.Ordinal);
        private readonly HashSet<string> _revoked;

        public KeyRing(IEnumerable<LicensePublicKey> keys, IEnumerable<string>? revokedKids = null,
            string? trialKid = null)
        {
            ArgumentNullException.ThrowIfNull(keys);
            // A null list of revoked kids becomes an empty set, so IsRevoked is false for every
            // kid.
            _revoked = new HashSet<string>(revokedKids ?? [], StringComparer.Ordinal);
            // A blank trial kid is stored as null, which makes IsTrialKid false for every input.
            TrialKid = string.IsNullOrWhiteSpace(trialKid) ? null : trialKid;
            foreach (var key in keys)
            {
                if (_keys.ContainsKey(key.Kid))
                {
                    // A repeated kid aborts construction instead of silently replacing the earlier
                    // key.
                    throw new ArgumentException($"Der kid „{key.Kid}“ ist doppelt vorhanden.", nameof(keys));
                }
                _keys[key.Kid] = key.CreateEcdsa();
            }
        }

        public bool IsRevoked(string kid) => _revoked.Contains(kid);
        public bool IsTrialKid(string kid) => TrialKid is not null && string.Equals(kid, TrialKid, StringComparison.Ordinal);
        /// <summary>
        /// Returns null for an unknown kid. The returned instance still belongs to the ring and
        /// becomes unusable after Dispose.
        /// </summary>
        public ECDsa? Find(string kid) => _keys.GetValueOrDefault(kid);

        /// <summary>Schlüssel, die weder widerrufen noch der Testschlüssel sind.</summary>
        public IEnumerable<(string Kid, ECDsa Key)> ActiveProductKeys =>
            _keys.Where(k => !IsRevoked(k.Key) && !IsTrialKid(k.Key)).Select(k => (k.Key, k.Value));

        public string? TrialKid { get; }

        public void Dispose()
        {
            foreach (var key in _keys.Values)
            {
                key.Dispose();
            }
            // After clearing, Find returns null for every kid, and a second Dispose has nothing
            // left to release.
            _keys.Clear();
        }
    }
}
