using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Tests.Policy;

/// <summary>In-memory registry behind the loader's IRegistryReader seam.</summary>
internal sealed class TestRegistry : IRegistryReader
{
    public const string Policy = @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive";
    public const string Install = @"SOFTWARE\dorsaria\LorvaLin.Drive";

    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    public TestRegistry Set(SettingsHive hive, string key, string name, object value)
    {
        _values[$"{hive}|{key}|{name}"] = value;
        return this;
    }

    public object? GetValue(SettingsHive hive, string keyPath, string name) => _values.GetValueOrDefault($"{hive}|{keyPath}|{name}");

    public IReadOnlyList<string> GetSubKeyNames(SettingsHive hive, string keyPath) => [];

    /// <summary>Fills a registry from a .reg text as the registry editor would import it.</summary>
    public static TestRegistry FromRegFile(string text)
    {
        var registry = new TestRegistry();
        foreach (var key in RegExport.Parse(text))
        {
            var hive = key.Path.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.Ordinal) ? SettingsHive.LocalMachine : SettingsHive.CurrentUser;
            foreach (var value in key.Values) registry.Set(hive, key.Path[(key.Path.IndexOf('\\') + 1)..], value.Name, value.Value);
        }
        return registry;
    }

    public static string NoJson => Path.Combine(Path.GetTempPath(), "lorvalin-" + Guid.NewGuid().ToString("N"), "config.json");
}
