using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Policy;
using static LorvaLin.Drive.Policy.SettingsHive;

namespace LorvaLin.Drive.Tests.Policy;

public sealed class RegExportTests
{
    [Fact]
    public void ToRegFile_gives_a_reg_text_the_loader_reads_back_to_the_same_settings()
    {
        const string drives = TestRegistry.Policy + @"\Drives\", site = "https://musterfirma.sharepoint.com/sites/Vertrieb";
        var registry = new TestRegistry()
            .Set(LocalMachine, TestRegistry.Policy, "CacheQuotaMB", 4096)
            .Set(LocalMachine, TestRegistry.Policy, "CacheRoot", @"%SystemDrive%\LorvaLinCache")
            .Set(LocalMachine, TestRegistry.Policy, "VersioningMode", 1)
            .Set(LocalMachine, TestRegistry.Policy, "EmergencyStopAllowed", 1)
            .Set(CurrentUser, drives + "1", "Enabled", 1).Set(CurrentUser, drives + "1", "Letter", "S")
            .Set(CurrentUser, drives + "1", "Url", site + "/Dokumente").Set(CurrentUser, drives + "1", "AccessMode", 0)
            .Set(CurrentUser, drives + "2", "Enabled", 1).Set(CurrentUser, drives + "2", "Letter", "Q")
            .Set(CurrentUser, drives + "2", "Url", site + "/Archiv").Set(CurrentUser, drives + "2", "AccessMode", 1)
            .Set(CurrentUser, drives + "2", "DisplayName", "Archiv \"alt\"")
            .Set(CurrentUser, TestRegistry.Policy + @"\Teams", "Enabled", 1)
            .Set(CurrentUser, TestRegistry.Policy + @"\Teams", "AccessMode", 1)
            .Set(CurrentUser, TestRegistry.Policy + @"\Teams", "ExcludedGroupIds", new[] { Guid.Empty.ToString("D") })
            .Set(CurrentUser, TestRegistry.Policy + @"\OneDrive", "Enabled", 1)
            .Set(CurrentUser, TestRegistry.Policy + @"\OneDrive", "AccessMode", 1)
            .Set(CurrentUser, TestRegistry.Policy + @"\SiteSearch", "Enabled", 1)
            .Set(CurrentUser, TestRegistry.Policy + @"\SiteSearch", "AccessMode", 0)
            .Set(CurrentUser, TestRegistry.Policy + @"\SiteSearch", "SiteTypes", 3)
            .Set(CurrentUser, TestRegistry.Policy + @"\SiteSearch", "LibraryMode", 1)
            .Set(CurrentUser, TestRegistry.Policy + @"\Lists\1", "Enabled", 1).Set(CurrentUser, TestRegistry.Policy + @"\Lists\1", "Letter", "L")
            .Set(CurrentUser, TestRegistry.Policy + @"\Lists\1", "SiteUrl", site).Set(CurrentUser, TestRegistry.Policy + @"\Lists\1", "List", "Kundenakten")
            .Set(CurrentUser, TestRegistry.Policy + @"\Lists\1", "PersonField", "Betreuer").Set(CurrentUser, TestRegistry.Policy + @"\Lists\1", "UrlField", "Akte")
            .Set(CurrentUser, TestRegistry.Policy + @"\Lists\1", "AccessMode", 1);
        var before = new ConfigurationLoader(registry, TestRegistry.NoJson).Load();
        Assert.Equal([AccessMode.ReadWrite, AccessMode.ReadOnly], before.Drives.Select(d => d.AccessMode));

        var text = RegExport.ToRegFile(before, []);
        var after = new ConfigurationLoader(TestRegistry.FromRegFile(text), TestRegistry.NoJson).Load();

        Assert.Equal(before.Machine with { Sources = after.Machine.Sources }, after.Machine);
        Assert.Equal(before.Machine.Sources, after.Machine.Sources);
        Assert.Equal(before.Drives, after.Drives);
        Assert.Equal(before.Teams.Fingerprint, after.Teams.Fingerprint);
        Assert.Equal(before.OneDrive with { Sources = after.OneDrive.Sources }, after.OneDrive);
        Assert.Equal(before.SiteSearch.Fingerprint, after.SiteSearch.Fingerprint);
        Assert.Equal(before.Lists, after.Lists);
    }
}
