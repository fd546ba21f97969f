using System.Text.Json;
using System.Text.Json.Nodes;
using LorvaLin.Drive.Config;
using LorvaLin.Drive.Config.Services;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.Tests.Policy;

namespace LorvaLin.Drive.Tests.Config;

/// <summary>Exports of the configuration app: .reg, GPO list, JSON copy and its import.</summary>
public class ConfigExchangeTests
{
    private static readonly JsonObject Machine = JsonNode.Parse("""
        { "ClientId": "11111111-2222-3333-4444-555555555555", "TenantId": "contoso.onmicrosoft.com", "CacheQuotaMB": 4096, "LicenseKey": "UBL1.geheim" }
        """)!.AsObject();
    private static readonly JsonObject User = JsonNode.Parse("""
        { "Drives": [ { "Letter": "S", "Url": "https://contoso.sharepoint.com/sites/Vertrieb/Dokumente", "AccessMode": "ReadWrite" } ] }
        """)!.AsObject();

    [Fact]
    public void Reg_export_and_gpo_list_carry_the_edited_values_into_policy()
    {
        var config = LocalConfigStore.Simulate(Machine, User, new TestRegistry());

        var reg = RegExport.ToRegFile(config, []);
        var asPolicy = new ConfigurationLoader(TestRegistry.FromRegFile(reg), TestRegistry.NoJson).Load();

        Assert.Equal((4096, "Richtlinie"), (asPolicy.Machine.CacheQuotaMB, asPolicy.Machine.Sources["CacheQuotaMB"]));
        Assert.Equal("S", Assert.Single(asPolicy.Drives).Letter);
        Assert.Contains("Cache-Kontingent pro Benutzer: 4096", SettingCatalog.GpoList(config.Machine));
    }

    [Fact]
    public void Json_copy_leaves_secrets_out_imports_back_and_refuses_other_files()
    {
        var json = LocalConfigStore.Serialize(ConfigExchange.Export(Machine, User));

        var (machine, user) = ConfigExchange.Import(json);

        Assert.Equal(4096, (int)machine["CacheQuotaMB"]!);
        Assert.False(machine.ContainsKey("LicenseKey"));
        Assert.DoesNotContain("geheim", json);
        Assert.True(JsonNode.DeepEquals(User, user));
        Assert.Throws<InvalidDataException>(() => ConfigExchange.Import(Machine.ToJsonString()));
        Assert.ThrowsAny<JsonException>(() => ConfigExchange.Import("kein JSON"));
    }
}
