using LorvaLin.Drive.Policy;
using static LorvaLin.Drive.Policy.SettingsHive;

namespace LorvaLin.Drive.Tests.Policy;

public sealed class ConfigurationLoaderTests : IDisposable
{
    private readonly string _json = Path.Combine(Directory.CreateTempSubdirectory("lorvalin-config-").FullName, "config.json");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_json)!, recursive: true);

    [Fact]
    public void Machine_values_come_from_policy_then_installation_then_config_json_then_default()
    {
        File.WriteAllText(_json, """{ "CacheQuotaMB": 500, "ReadCacheRetentionDays": 3, "LogMaxMB": 300, "UploadQuietSeconds": 99999, "ClientId": "aus-json" }""");
        var registry = new TestRegistry()
            .Set(LocalMachine, TestRegistry.Policy, "CacheQuotaMB", 4096)
            .Set(LocalMachine, TestRegistry.Install, "CacheQuotaMB", 1000)
            .Set(LocalMachine, TestRegistry.Install, "ReadCacheRetentionDays", 7)
            .Set(LocalMachine, TestRegistry.Policy, "ClientId", "  ");

        var config = new ConfigurationLoader(registry, _json).Load();
        var m = config.Machine;

        Assert.Equal((4096, "Richtlinie"), (m.CacheQuotaMB, m.Sources["CacheQuotaMB"]));
        Assert.Equal((7, "Installation"), (m.ReadCacheRetentionDays, m.Sources["ReadCacheRetentionDays"]));
        Assert.Equal((300, "config.json"), (m.LogMaxMB, m.Sources["LogMaxMB"]));
        Assert.Equal((30, "Standard"), (m.LogRetentionDays, m.Sources["LogRetentionDays"]));
        // an empty policy string does not hide the next source; an out-of-range value falls back with a note
        Assert.Equal(("aus-json", "config.json"), (m.ClientId, m.Sources["ClientId"]));
        Assert.Equal(3, m.UploadQuietSeconds);
        Assert.Contains(config.Warnings, w => w.Contains("UploadQuietSeconds", StringComparison.Ordinal));
    }

    [Fact]
    public void Section_values_come_from_user_policy_then_machine_policy_then_config_json()
    {
        File.WriteAllText(_json, """{ "TeamsAutomatik": { "Letter": "J", "RefreshMinutes": 20, "DisplayName": "Meine Teams" } }""");
        var registry = new TestRegistry()
            .Set(CurrentUser, TestRegistry.Policy + @"\Teams", "Letter", "U")
            .Set(LocalMachine, TestRegistry.Policy + @"\Teams", "Letter", "V")
            .Set(LocalMachine, TestRegistry.Policy + @"\Teams", "RefreshMinutes", 30);

        var teams = new ConfigurationLoader(registry, _json).Load().Teams;

        Assert.Equal(("U", "Richtlinie (Benutzer)"), (teams.Letter, teams.Sources["Letter"]));
        Assert.Equal((30, "Richtlinie (Computer)"), (teams.RefreshMinutes, teams.Sources["RefreshMinutes"]));
        Assert.Equal(("Meine Teams", "config.json"), (teams.DisplayName, teams.Sources["DisplayName"]));
        Assert.Equal("Standard", teams.Sources["IncludePattern"]);
    }
}
