using LorvaLin.Drive.Policy;
using static LorvaLin.Drive.Policy.SettingsHive;

namespace LorvaLin.Drive.Tests.Policy;

public sealed class SettingCatalogTests
{
    private const string Path = "Computerkonfiguration › Administrative Vorlagen › LorvaLin.Drive › ";

    [Fact]
    public void GpoList_names_each_policy_that_differs_from_its_default_with_its_values()
    {
        var registry = new TestRegistry()
            .Set(LocalMachine, TestRegistry.Policy, "CacheQuotaMB", 4096)
            .Set(LocalMachine, TestRegistry.Policy, "AllowWrite", 0)
            .Set(LocalMachine, TestRegistry.Policy, "MassCopyMode", 2);

        var text = SettingCatalog.GpoList(new ConfigurationLoader(registry, TestRegistry.NoJson).Load().Machine);

        Assert.Contains(Path + "Cache › Cache-Kontingent pro Benutzer: Aktiviert" + Environment.NewLine + "    Cache-Kontingent pro Benutzer: 4096", text);
        Assert.Contains(Path + "Schreiben › Schreiben erlauben (globaler Schreibschalter): Deaktiviert", text);
        Assert.Contains(Path + "Cache › Massenkopie: Aktiviert" + Environment.NewLine + "    Massenkopie-Modus: Begrenzen" + Environment.NewLine + "    Schwelle Datenmenge: 20", text);
        Assert.Equal(3, text.Split(Environment.NewLine).Count(l => l.StartsWith(Path, StringComparison.Ordinal)));
    }

    [Fact]
    public void GpoList_of_the_loaded_defaults_needs_no_policy()
    {
        var text = SettingCatalog.GpoList(new ConfigurationLoader(new TestRegistry(), TestRegistry.NoJson).Load().Machine);

        Assert.Contains("Alle computerbezogenen Einstellungen stehen auf dem Standardwert; keine Richtlinie nötig.", text);
    }
}
