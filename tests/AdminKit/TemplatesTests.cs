using System.IO.Compression;
using LorvaLin.Drive.AdminKit;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.Tests.Policy;

namespace LorvaLin.Drive.Tests.AdminKit;

public sealed class TemplatesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lorvalin-vorlagen-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Write(string relative, string content = "x")
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void Export_writes_templates_copies_admx_and_sample_policies_load_as_browser_login()
    {
        Write(Path.Combine("admx", "LorvaLin.Drive.admx"), "<policyDefinitions/>");
        Write(Path.Combine("admx", "de-DE", "LorvaLin.Drive.adml"), "<policyDefinitionResources/>");
        var target = Path.Combine(_root, "Vorlagen");

        var written = Templates.Export(target, Path.Combine(_root, "admx"));

        Assert.All(written, w => Assert.True(File.Exists(Path.Combine(target, w.RelativePath)), w.RelativePath));
        Assert.Contains(written, w => w.RelativePath == Path.Combine("PolicyDefinitions", "de-DE", "LorvaLin.Drive.adml"));
        Assert.Contains("logman create counter \"LorvaLin.Drive\"", File.ReadAllText(Path.Combine(target, "logman", "LorvaLin.Drive-Datensammler.cmd")));
        var rds = TestRegistry.FromRegFile(File.ReadAllText(Path.Combine(target, "Musterrichtlinien", "Terminalserver.reg")));
        Assert.Equal(1, rds.GetValue(SettingsHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WorkplaceJoin", "BlockAADWorkplaceJoin"));
        Assert.Equal(LoginMethod.NurBrowser, new ConfigurationLoader(rds, TestRegistry.NoJson, TestRegistry.NoJson).Load().Machine.LoginMethod);
        Assert.Equal(written.Count - 2, Templates.Export(Path.Combine(_root, "ohne"), null).Count);
    }

    [Fact]
    public async Task Intune_package_writes_the_profile_export_and_stops_without_the_prep_tool()
    {
        Write(Path.Combine("paket", "install.cmd"), "@echo off");
        Write(Path.Combine("paket", "LorvaLin.Drive.Agent.exe"));
        Write(Path.Combine("paket", "PolicyDefinitions", "LorvaLin.Drive.admx"), "<policyDefinitions/>");
        var zip = Path.Combine(_root, "LorvaLin.Drive.zip");
        ZipFile.CreateFromDirectory(Path.Combine(_root, "paket"), zip);
        var output = Path.Combine(_root, "Intune");
        var log = new List<string>();

        var code = await IntunePackage.RunAsync(new IntunePackage.Request(zip, output, Path.Combine(_root, "IntuneWinAppUtil.exe"), AllowUnsigned: true), log.Add);

        Assert.Equal(2, code);
        Assert.StartsWith("IntuneWinAppUtil.exe nicht gefunden", log[^1]);
        foreach (var file in new[] { "Quelle/install.cmd", "Win32-App.txt", "Erkennung-LorvaLinDrive.ps1", "PolicyDefinitions/LorvaLin.Drive.admx",
                     "Profile/ADMX-Import.txt", "Remediations/BlockAADWorkplaceJoin-Erkennung.ps1", "Remediations/BlockAADWorkplaceJoin-Behebung.ps1",
                     "Compliance/LorvaLinDrive-Compliance.ps1", "Compliance/LorvaLinDrive-Compliance.json" })
            Assert.True(File.Exists(Path.Combine(output, file)), file);
        Assert.Contains("Installationsbefehl: install.cmd", File.ReadAllText(Path.Combine(output, "Win32-App.txt")));

        Assert.Equal(2, await IntunePackage.RunAsync(new IntunePackage.Request(Path.Combine(_root, "admx"), Path.Combine(_root, "leer"), null, true), log.Add));
        Assert.StartsWith("Kein install.cmd", log[^1]);
    }
}
