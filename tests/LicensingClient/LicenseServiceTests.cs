using ELNERIA.Licensing.Client;
using ELNERIA.Licensing.Client.Storage;
using ELNERIA.Licensing.Crypto;
using ELNERIA.Licensing.Format;
using ELNERIA.Licensing.Model;

namespace LorvaLin.Drive.Tests.LicensingClient;

// Signs with a throwaway key pair made here; it never reaches the product's key ring.
public class LicenseServiceTests
{
    private sealed class NoMachine : IMachineIdProvider { public string? GetMachineGuid() => null; }

    private static readonly System.Security.Cryptography.ECDsa Pair = LicenseCrypto.CreateKeyPair();
    private readonly InMemoryLicenseKeyStore _store = new();

    private LicenseService Service() => new(
        new ProductDescriptor { ProductCode = "test.product", PublicKeys = [LicensePublicKey.FromEcdsa("test-2026a", Pair)] },
        new LicenseServiceOptions { KeyStore = _store, StateStore = new InMemoryLicenseStateStore(), MachineIdProvider = new NoMachine() });

    private static string Key(int days = 365, string? edition = null) => LicenseKey.Sign(new LicensePayload
    {
        Kid = "test-2026a", LicenseId = Guid.NewGuid(), Product = "test.product", Model = LicenseModel.Term, Edition = edition,
        IssuedAt = DateTimeOffset.UtcNow.AddDays(-400), Until = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(days),
    }, Pair);

    [Fact]
    public void ValidStoredKeyIsChosenOverAnInvalidOne()
    {
        _store.Save(LicenseScope.Policy, "UBL1.kaputt");
        _store.Save(LicenseScope.User, Key());

        var status = Service().Evaluate();

        Assert.Equal(LicenseState.Valid, status.State);
        Assert.Equal(LicenseScope.User, status.Source);
    }

    [Fact]
    public void KeyInNoticeRanksWithValidKeysOverAnExpiredOne()
    {
        _store.Save(LicenseScope.Machine, Key(5, "Professional"));
        _store.Save(LicenseScope.User, Key(-60, "Standard"));

        var status = Service().Evaluate();

        Assert.Equal((LicenseState.Notice, LicenseScope.Machine), (status.State, status.Source));
    }
}
