using System.Text.Json;
using System.Text.Json.Nodes;
using LorvaLin.Drive.Config;
using LorvaLin.Drive.Config.Services;
using LorvaLin.Drive.Tests.Policy;

namespace LorvaLin.Drive.Tests.Config;

/// <summary>The configuration app's JSON copy and its import.</summary>
public class ConfigExchangeTests
{
    private static readonly JsonObject Machine = JsonNode.Parse("""
        { "ClientId": "11111111-2222-3333-4444-555555555555", "TenantId": "contoso.onmicrosoft.com", "CacheQuotaMB": 4096, "LicenseKey": "UBL1.geheim" }
        """)!.AsObject();
    private static readonly JsonObject User = JsonNode.Parse("""
        { "Drives": [ { "Letter": "S", "Url": "https://contoso.sharepoint.com/sites/Vertrieb/Dokumente", "AccessMode": "ReadWrite" } ] }
        """)!.AsObject();

    [Fact]
    public void Json_copy_leaves_secrets_out_imports_back_as_the_agent_would_load_it_and_refuses_other_files()
    {
        var json = LocalConfigStore.Serialize(ConfigExchange.Export(Machine, User));

        var (machine, user) = ConfigExchange.Import(json);
        var imported = LocalConfigStore.Simulate(machine, user, new TestRegistry()); // as the import applies it

        Assert.Equal((4096, "config.json"), (imported.Machine.CacheQuotaMB, imported.Machine.Sources["CacheQuotaMB"]));
        Assert.Equal("S", Assert.Single(imported.Drives).Letter);
        Assert.False(machine.ContainsKey("LicenseKey"));
        Assert.DoesNotContain("geheim", json);
        Assert.True(JsonNode.DeepEquals(User, user));
        Assert.Throws<InvalidDataException>(() => ConfigExchange.Import(Machine.ToJsonString()));
        Assert.ThrowsAny<JsonException>(() => ConfigExchange.Import("kein JSON"));
    }
}
