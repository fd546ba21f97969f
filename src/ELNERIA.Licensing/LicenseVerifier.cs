/*
 * Checks a license key's authenticity before it is evaluated. The key is compacted and sent down
 * the CDL1 path if it looks like one; otherwise it is parsed, and its kid is checked for
 * revocation, presence and signature in that order, followed by trial limits for trial kids. The
 * first failing check sets Error, and any parsed payload stays in the result.
 */
using ELNERIA.Licensing.Crypto;
using ELNERIA.Licensing.Format;
using ELNERIA.Licensing.Legacy;
using ELNERIA.Licensing.Model;

namespace ELNERIA.Licensing;

/// <summary>
/// IsValid needs both no error and a payload, so a Format failure, which carries no payload, is
/// never valid.
/// </summary>
public sealed record VerificationResult
{
    public required string Compact { get; init; }
    public LicensePayload? Payload { get; init; }
    public InvalidReason Error { get; init; }
    public bool IsLegacy { get; init; }
    public bool IsValid => Error == InvalidReason.None && Payload is not null;
}

public static class LicenseVerifier
{
    public const int MaxTrialDays = 31;

    public static VerificationResult Verify(string key, KeyRing keys, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var compact = key is null ? "" : LicenseKey.Compact(key);
        if (Cdl1Adapter.LooksLikeCdl1(compact))
            return VerifyCdl1(compact, keys, now);

        if (LicenseKey.TryParse(compact, out var parsed) != KeyFormatError.None)
            return new VerificationResult { Compact = compact, Error = InvalidReason.Format };
        var payload = parsed.Payload;
        var result = new VerificationResult { Compact = compact, Payload = payload };
        // Revocation is checked before lookup, so a revoked kid that is still in the ring reports
        // RevokedKid.
        if (keys.IsRevoked(payload.Kid)) return result with { Error = InvalidReason.RevokedKid };
        var publicKey = keys.Find(payload.Kid);
        if (publicKey is null) return result with { Error = InvalidReason.UnknownKid };
        if (!parsed.VerifySignature(publicKey)) return result with { Error = InvalidReason.BadSignature };
        if (keys.IsTrialKid(payload.Kid) && !SatisfiesTrialRules(payload))
            return result with { Error = InvalidReason.TrialRuleViolated };
        return result;
    }

    public static bool SatisfiesTrialRules(LicensePayload payload)
    {
        // Issuing on day 0 allows Until up to day 31, and every dated option is held to the same
        // limit; the binding must be Machine with at least one value.
        if (payload.Model != LicenseModel.Trial || payload.Until is null) return false;
        var issued = DateOnly.FromDateTime(payload.IssuedAt.UtcDateTime);
        if (payload.Until.Value > issued.AddDays(MaxTrialDays)) return false;
        if (payload.Options.Any(o => o.Until is { } optionUntil && optionUntil > issued.AddDays(MaxTrialDays))) return false;
        return payload.Binding.Type == BindingType.Machine && payload.Binding.Values.Count > 0;
    }

    private static VerificationResult VerifyCdl1(string compact, KeyRing keys, DateTimeOffset now)
    {
        if (!Cdl1Adapter.TryParse(compact, out var payload, out var kid, out var sig))
            return new VerificationResult { Compact = compact, Error = InvalidReason.Format, IsLegacy = true };
        var signingKid = Cdl1Adapter.FindSigningKid(kid, sig, keys.ActiveProductKeys);
        // The payload is converted even when no signing kid is found, so callers can still see its
        // contents.
        var normalized = Cdl1Adapter.ToPayload(payload, signingKid ?? "cdl1");
        var result = new VerificationResult { Compact = compact, Payload = normalized, IsLegacy = true };
        // The signature is checked before retirement, so a bad signature reports BadSignature
        // whatever the date.
        if (signingKid is null) return result with { Error = InvalidReason.BadSignature };
        if (!Cdl1Adapter.IsActive(now)) return result with { Error = InvalidReason.LegacyFormatRetired };
        return result;
    }
}
