using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ELNERIA.Licensing.Crypto;
using ELNERIA.Licensing.Format;
using ELNERIA.Licensing.Model;

namespace ELNERIA.Licensing.Legacy;

/// <summary>
/// Reads legacy <c>CDL1.*</c> licenses (signature over
/// <c>CDL1.{base64url(claims-json)}</c>, tenant-bound)
/// and maps them to a unified payload.
/// </summary>
public static class Cdl1Adapter
{
    /// <summary>Legacy prefix to dispatch (compacted keys remain detectable).</summary>
    public const string Prefix = "CDL1";

    /// <summary>Legacy format scope.</summary>
    public const string ProductCode = "diag.copilot";

    /// <summary>
    /// Adapter lifespan: legacy keys may be used until 30.06.2027.
    /// </summary>
    public static readonly DateOnly ActiveUntil = new(2027, 6, 30);

    /// <summary>
    /// Shared by Sign and TryParse so keys round-trip: editions are written as enum names, and a
    /// null customer is left out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>True if key is a CDL1 license key (compaction-tolerant).</summary>
    public static bool LooksLikeCdl1(string? key)
        => key is not null && LicenseKey.Compact(key).StartsWith(Prefix + ".", StringComparison.Ordinal);

    /// <summary>True if now before ActiveUntil (inclusive).</summary>
    public static bool IsActive(DateTimeOffset now)
        => DateOnly.FromDateTime(now.UtcDateTime) <= ActiveUntil;

    /// <summary>Parses a CDL1 key without verifying it (claims; the signature is checked separately).</summary>
    public static bool TryParse(string key, out Cdl1Payload? payload, out string signedPart, out byte[] signature)
    {
        // Outputs get defaults before any check, so early false returns leave them empty.
        payload = null;
        signedPart = string.Empty;
        signature = [];
        if (!LooksLikeCdl1(key)) return false;

        var parts = LicenseKey.Compact(key).Split('.');
        // The expected shape is prefix, claims, signature; a missing signature or an extra dot
        // fails here.
        if (parts.Length != 3) return false;

        try
        {
            var claimsBytes = Base64Url.Decode(parts[1]);
            signature = Base64Url.Decode(parts[2]);
            // Missing required claims or an unknown edition name throw JsonException, which the
            // filter below turns into false.
            payload = JsonSerializer.Deserialize<Cdl1Payload>(claimsBytes, JsonOptions);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or NotSupportedException)
        {
            return false;
        }

        // Rebuilt from the compacted key so it is exactly the text Sign signed: CDL1.{claims}.
        signedPart = parts[0] + "." + parts[1];
        // A JSON null literal yields a null payload; an empty license id is also rejected.
        return payload is not null && payload.LicenseId != Guid.Empty;
    }

    /// <summary>
    /// Determines the signing kid: CDL1 keys carry no kid, so each supplied public key is tried in turn.
    /// Returns the kid of the first key that verifies the signature, else <c>null</c>.
    /// </summary>
    public static string? FindSigningKid(string signedPart, byte[] signature, IEnumerable<(string kid, ECDsa key)> keys)
    {
        // The prefix and base64url text are pure ASCII, the same encoding Sign uses.
        var data = Encoding.ASCII.GetBytes(signedPart);
        // Key order decides the kid when several keys verify; with no match, the default tuple
        // yields a null kid.
        return keys.FirstOrDefault(k => LicenseCrypto.Verify(data, signature, k.key)).kid;
    }

    /// <summary>
    /// Maps a parsed CDL1 payload to a unified payload — caller ensures verification has taken place
    /// against the key identified by <paramref name="kid"/>.
    /// </summary>
    public static LicensePayload ToPayload(Cdl1Payload old, string kid) => new()
    {
        Kid = kid,
        LicenseId = old.LicenseId,
        Revision = 1,
        Product = ProductCode,
        Model = old.Edition == Cdl1Edition.Vollversion ? LicenseModel.Perpetual : LicenseModel.Term,
        Edition = old.Edition.ToString(),
        Customer = old.Customer,
        IssuedAt = old.Issued,
        Binding = LicenseBinding.Of(BindingType.Tenant, old.TenantId.ToString("D")),
        Runs = old.AllowedScans <= 0 ? null : old.AllowedScans,
        Until = old.Edition == Cdl1Edition.Vollversion ? null : old.Expires,
        Maintenance = old.Expires,
    };

    /// <summary>
    /// Signs a CDL1 payload in the legacy key format.
    /// </summary>
    public static string Sign(Cdl1Payload payload, ECDsa privateKey)
    {
        var claimsB64 = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions));
        var signedPart = $"{Prefix}.{claimsB64}";
        var signature = LicenseCrypto.Sign(Encoding.ASCII.GetBytes(signedPart), privateKey);
        return $"{signedPart}.{Base64Url.Encode(signature)}";
    }

    /// <summary>CDL1 claims (edition, scan count, tenant-bound).</summary>
    public sealed record Cdl1Payload
    {
        [JsonPropertyName("v")] public int Version { get; init; } = 1;
        [JsonPropertyName("id")] public required Guid LicenseId { get; init; }
        [JsonPropertyName("tenant")] public required Guid TenantId { get; init; }
        [JsonPropertyName("edition")] public required Cdl1Edition Edition { get; init; }
        [JsonPropertyName("scans")] public required int AllowedScans { get; init; }
        [JsonPropertyName("expires")] public required DateOnly Expires { get; init; }
        [JsonPropertyName("customer")] public string? Customer { get; init; }
        /// <summary>
        /// Not required: an absent value becomes default(DateTimeOffset) and is mapped as IssuedAt.
        /// </summary>
        [JsonPropertyName("issued")] public DateTimeOffset Issued { get; init; }
    }

    /// <summary>Legacy edition tiers.</summary>
    public enum Cdl1Edition { CaptureBasis, CaptureKomfort, Vollversion }
}
