using LorvaLin.Drive.Cbfs;
using LorvaLin.Drive.Core.Licensing;

namespace LorvaLin.Drive.Tests.Cbfs;

public class CbfsLicensingTests
{
    [Fact]
    public void CreateRefusesWhileNoRuntimeKeyIsEmbedded()
    {
        Assert.False(CbfsRuntimeKey.IsEmbedded);
        var ex = Assert.Throws<CbfsLicenseMissingException>(() => CbfsLicensing.Create());
        Assert.Equal(CbfsRuntimeKey.MissingMessage, ex.Message);
        Assert.Equal(CbfsRuntimeKey.StatusMissing, CbfsRuntimeKey.Status);
    }
}
