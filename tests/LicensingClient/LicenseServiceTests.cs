using ELNERIA.Licensing;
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

    private static string Key(string kid = "test-2026a") => LicenseKey.Sign(new LicensePayload
    {
        Kid = kid, LicenseId = Guid.NewGuid(), Product = "test.product", Model = LicenseModel.Term,
        IssuedAt = DateTimeOffset.UtcNow.AddDays(-1), Until = DateOnly.FromDateTime(DateTime.UtcNow).AddYears(1),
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
    public void NoKeyIsMissingWithTheGermanMessage()
    {
        var status = Service().Evaluate();

        Assert.Equal(LicenseState.Missing, status.State);
        Assert.Equal("Es ist kein Lizenzschlüssel hinterlegt.", status.MessageDe);
    }

    [Fact]
    public void SaveKeyRefusesAKeyOfAnUnknownKid()
    {
        var result = Service().SaveKey(Key("other-2026a"), LicenseScope.Machine);

        Assert.False(result.Success);
        Assert.Equal(InvalidReason.UnknownKid, result.Status.InvalidReason);
        Assert.Equal("Der Lizenzschlüssel wurde nicht gespeichert: Der Lizenzschlüssel ist mit einer unbekannten Schlüsselkennung (kid) signiert.", result.Message);
        Assert.Empty(_store.ReadAll());
    }
}
