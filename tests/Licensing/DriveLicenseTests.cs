using ELNERIA.Licensing.Client;
using ELNERIA.Licensing.Client.Storage;
using ELNERIA.Licensing.Crypto;
using ELNERIA.Licensing.Format;
using ELNERIA.Licensing.Model;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Licensing;
using LorvaLin.Drive.Tests.Policy;
using LicenseStatus = LorvaLin.Drive.Core.Licensing.LicenseStatus;

namespace LorvaLin.Drive.Tests.Licensing;

// Keys signed here use a throwaway pair only to show the product refuses them; ProductKeys stays as it is.
public class DriveLicenseTests
{
    private readonly InMemoryTrialStore _trial = new();
    private readonly InMemoryLicenseKeyStore _keys = new();

    private DriveLicenseService Service() => new(new DriveLicenseOptions
    {
        TrialStore = _trial,
        Registry = new TestRegistry(),
        ServiceOptions = new LicenseServiceOptions { KeyStore = _keys, StateStore = new InMemoryLicenseStateStore() },
    });

    private LorvaLin.Drive.Core.Licensing.LicenseState Current()
    {
        using var service = Service();
        return service.Current();
    }

    private static string ThrowawayKey(string kid)
    {
        using var pair = LicenseCrypto.CreateKeyPair();
        return LicenseKey.Sign(new LicensePayload
        {
            Kid = kid, LicenseId = Guid.NewGuid(), Product = ProductKeys.ProductCode, Model = LicenseModel.Term,
            IssuedAt = DateTimeOffset.UtcNow.AddDays(-1), Until = DateOnly.FromDateTime(DateTime.UtcNow).AddYears(1),
        }, pair);
    }

    [Fact]
    public void TrialRunsThirtyDaysThenGraceThenBlocksChanges()
    {
        var fresh = Current();
        Assert.Equal(LicenseStatus.Trial, fresh.Status);
        Assert.Equal(30, fresh.DaysLeft);
        Assert.NotNull(_trial.File);

        _trial.InstallStart = DateTimeOffset.UtcNow.AddDays(-33);
        var grace = Current();
        Assert.Equal(LicenseStatus.TrialGrace, grace.Status);
        Assert.True(LicensePermissions.For(grace).NewDrives);

        _trial.InstallStart = DateTimeOffset.UtcNow.AddDays(-40);
        var expired = LicensePermissions.For(Current());
        Assert.False(expired.NewDrives);
        Assert.False(expired.NewChanges);
        Assert.StartsWith(LicensePermissions.ReadOnlyText, expired.Notice);
    }

    [Fact]
    public void StoredForeignKeyShowsAsProblemAndEndsExpiredAfterTheTrial()
    {
        _keys.Save(LicenseScope.Machine, ThrowawayKey("drive-2026a"));
        var during = Current();
        Assert.Equal(LicenseStatus.Trial, during.Status);
        Assert.Contains("ungültig (BadSignature)", during.KeyProblem);

        _trial.InstallStart = DateTimeOffset.UtcNow.AddDays(-40);
        var after = Current();
        Assert.Equal(LicenseStatus.Expired, after.Status);
        Assert.False(LicensePermissions.For(after).NewChanges);
    }

    [Fact]
    public void ImportRefusesKeysNotSignedForTheProductAndEmptyInput()
    {
        using var service = Service();

        var unknown = LicenseImport.Import(service, "Ihr Lizenzschlüssel:\r\n" + ThrowawayKey("test-2026a"));
        Assert.False(unknown.Success);
        Assert.Equal("Der Lizenzschlüssel wurde nicht gespeichert: Der Lizenzschlüssel ist mit einer unbekannten Schlüsselkennung (kid) signiert.", unknown.Message);

        // An Express kid is unknown to the main key set and goes on to the Express key.
        var express = LicenseImport.Import(service, ThrowawayKey("drive-express-2026a"));
        Assert.StartsWith("Der Lizenzschlüssel wurde nicht gespeichert: Die Signatur des Lizenzschlüssels ist ungültig", express.Message);

        var empty = LicenseImport.Import(service, "");
        Assert.False(empty.Success);
        Assert.Equal("Im eingefügten Text bzw. in der Datei wurde kein Lizenzschlüssel gefunden (er beginnt mit „UBL1.“).", empty.Message);
        Assert.Empty(_keys.ReadAll());
    }

    [Fact]
    public void DiagnosticsSectionDescribesTrialAndKeys()
    {
        using var service = Service();
        var text = service.DiagnosticsSection();

        Assert.StartsWith("[LorvaLin.Drive – Benutzerlizenz]", text);
        Assert.Contains("Zustand: Trial – Testzeitraum", text);
        Assert.Contains("(Ablage Speicher)", text);
        Assert.Contains("Prüfschlüssel eingebettet: ja (2)", text);
        Assert.Contains("Zustand: Missing – Es ist kein Lizenzschlüssel hinterlegt.", text);
    }
}
