using System.Text.Json.Nodes;
using LorvaLin.Drive.Config;
using LorvaLin.Drive.Config.Services;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.Tests.Policy;

namespace LorvaLin.Drive.Tests.Config;

/// <summary>The configuration app's files: loading with source and lock, saving with backups.</summary>
public class ConfigStoreTests
{
    private static LocalConfigStore Store()
    {
        var dir = Directory.CreateTempSubdirectory("lorvalin-config-").FullName;
        return new LocalConfigStore(Path.Combine(dir, "machine", "config.json"), Path.Combine(dir, "user", "config.json"));
    }

    [Fact]
    public void Loads_machine_and_user_file_and_policy_and_gives_each_value_its_source_and_lock()
    {
        var store = Store();
        LocalConfigStore.Write(store.MachinePath, JsonNode.Parse("""{ "CacheQuotaMB": 4096 }""")!);
        store.WriteUser(JsonNode.Parse("""{ "TeamsAutomatik": { "Enabled": true, "RefreshMinutes": 20 } }""")!.AsObject());
        var registry = new TestRegistry().Set(SettingsHive.CurrentUser, TestRegistry.Policy + @"\Teams", "DisplayName", "Teams (GPO)");

        var config = store.Loader(registry).Load();
        var t = config.Teams;

        Assert.Equal((4096, "config.json"), (config.Machine.CacheQuotaMB, config.Machine.Sources["CacheQuotaMB"]));
        Assert.Equal(("Teams (GPO)", "Richtlinie (Benutzer)", true), (t.DisplayName, t.Sources["DisplayName"], SettingCatalog.IsLocked(t.Sources["DisplayName"])));
        Assert.Equal((20, "Benutzerkonfiguration", false), (t.RefreshMinutes, t.Sources["RefreshMinutes"], SettingCatalog.IsLocked(t.Sources["RefreshMinutes"])));
    }

    [Fact]
    public void Saving_writes_config_json_keeps_five_backups_and_leaves_the_file_when_writing_fails()
    {
        var store = Store();
        Assert.Equal((MachineConfigWriter.Result.Saved, ""), MachineConfigWriter.Write(store, new JsonObject { ["CacheQuotaMB"] = 1024 }));
        var folder = Path.GetDirectoryName(store.MachinePath)!;
        for (var i = 0; i < 6; i++) File.WriteAllText(store.MachinePath + $".2020010{i}-000000.bak", "alt");

        Assert.Equal(MachineConfigWriter.Result.Saved, MachineConfigWriter.Write(store, new JsonObject { ["CacheQuotaMB"] = 2048 }).result);

        Assert.Equal(2048, (int)store.ReadMachine()["CacheQuotaMB"]!);
        var backups = Directory.GetFiles(folder, "config.json.*.bak");
        Assert.Equal(5, backups.Length);
        Assert.Contains(backups, b => File.ReadAllText(b).Contains("1024"));
        Assert.DoesNotContain(backups, b => b.Contains("20200100") || b.Contains("20200101"));

        // the new file cannot be written: the previous one stays as it was
        Directory.CreateDirectory(store.MachinePath + ".neu");
        Assert.NotEqual(MachineConfigWriter.Result.Saved, MachineConfigWriter.Write(store, new JsonObject()).result);
        Assert.Equal(2048, (int)store.ReadMachine()["CacheQuotaMB"]!);

        File.WriteAllText(store.MachinePath, "{ kaputt");
        Assert.Contains(store.MachinePath, Assert.Throws<InvalidDataException>(store.ReadMachine).Message);
    }
}
