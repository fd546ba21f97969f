using System.Security.Cryptography;
using ELNERIA.Licensing;
using ELNERIA.Licensing.Crypto;
using ELNERIA.Licensing.Format;
using ELNERIA.Licensing.Model;

namespace LorvaLin.Drive.Tests.Licensing;

// Signs with a throwaway key pair made here; it never reaches the product's key ring.
public class LicenseKeyTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static LicensePayload Payload(string kid = "test-2026a") => new()
    {
        Kid = kid,
        LicenseId = Guid.NewGuid(),
        Product = "lorvalin.drive",
        Model = LicenseModel.Term,
        IssuedAt = Now.AddDays(-10),
        Until = new DateOnly(2026, 12, 31),
        Binding = LicenseBinding.Of(BindingType.Tenant, "11111111-2222-3333-4444-555555555555"),
    };

    private static EvaluationResult Evaluate(LicensePayload payload, DateTimeOffset now, string tenant) =>
        LicenseEvaluator.Evaluate(new EvaluationInput
        {
            Payload = payload, ProductCode = "lorvalin.drive", Now = now,
            Binding = new BindingContext { TenantId = tenant },
        });

    [Fact]
    public void SignedKeyIsVerifiedAndEvaluated()
    {
        using var pair = LicenseCrypto.CreateKeyPair();
        using var ring = new KeyRing([LicensePublicKey.FromEcdsa("test-2026a", pair)]);
        var key = LicenseKey.Sign(Payload(), pair);

        var verified = LicenseVerifier.Verify(key, ring, Now);
        Assert.True(verified.IsValid);
        Assert.Equal(LicenseState.Valid,
            Evaluate(verified.Payload!, Now, "11111111-2222-3333-4444-555555555555").State);
        Assert.Equal(LicenseState.WrongBinding,
            Evaluate(verified.Payload!, Now, "99999999-2222-3333-4444-555555555555").State);
        Assert.Equal(LicenseState.Expired,
            Evaluate(verified.Payload!, new DateTimeOffset(2027, 2, 1, 0, 0, 0, TimeSpan.Zero), "11111111-2222-3333-4444-555555555555").State);
    }

    [Fact]
    public void TamperedOrForeignKeysAreRejected()
    {
        using var pair = LicenseCrypto.CreateKeyPair();
        using var ring = new KeyRing([LicensePublicKey.FromEcdsa("test-2026a", pair)]);
        var key = LicenseKey.Sign(Payload(), pair);
        var parts = key.Split('.');

        string Flip(string part, int at) => part[..at] + (part[at] == 'A' ? 'B' : 'A') + part[(at + 1)..];
        var badPayload = $"{parts[0]}.{Flip(parts[1], 10)}.{parts[2]}";
        var badSignature = $"{parts[0]}.{parts[1]}.{Flip(parts[2], 5)}";

        Assert.NotEqual(InvalidReason.None, LicenseVerifier.Verify(badPayload, ring, Now).Error);
        Assert.Equal(InvalidReason.BadSignature, LicenseVerifier.Verify(badSignature, ring, Now).Error);
        Assert.Equal(InvalidReason.UnknownKid,
            LicenseVerifier.Verify(LicenseKey.Sign(Payload("other-2026a"), pair), ring, Now).Error);
        Assert.Equal(InvalidReason.Format, LicenseVerifier.Verify("UBL1.nonsense", ring, Now).Error);
    }
}
