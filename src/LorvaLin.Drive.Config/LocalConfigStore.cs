using System.Text.Json;
using System.Text.Json.Nodes;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Config;

/// <summary>
/// Die beiden lokalen Konfigurationsdateien: computerbezogen (%ProgramData%\LorvaLin.Drive\config.json) und
/// benutzerbezogen (%APPDATA%\LorvaLin.Drive\config.json). Vor jedem Schreiben wird die bisherige Datei gesichert
/// (config.json.&lt;Datum-Uhrzeit&gt;.bak, höchstens 5).
/// </summary>
public sealed class LocalConfigStore
{
    private const int Backups = 5;

    public LocalConfigStore(string machinePath, string userPath)
    {
        MachinePath = machinePath;
        UserPath = userPath;
    }

    public static LocalConfigStore Default { get; } =
        new(ConfigurationLoader.DefaultConfigJsonPath, ConfigurationLoader.DefaultUserConfigJsonPath);

    public string MachinePath { get; }
    public string UserPath { get; }

    public JsonObject ReadMachine() => Read(MachinePath);
    public JsonObject ReadUser() => Read(UserPath);

    /// <summary>Lädt die Konfiguration wie der Agent: Richtlinie, Installation, diese beiden Dateien, Standard.</summary>
    public ConfigurationLoader Loader(IRegistryReader registry) => new(registry, MachinePath, UserPath);

    public void WriteUser(JsonObject user) => Write(UserPath, user);

    /// <summary>Eine Datei als JSON-Objekt; fehlt sie, ein leeres.</summary>
    /// <exception cref="InvalidDataException">Die Datei ist kein gültiges JSON-Objekt.</exception>
    public static JsonObject Read(string path)
    {
        if (!File.Exists(path)) return new JsonObject();
        try
        {
            return JsonNode.Parse(File.ReadAllText(path), documentOptions: new JsonDocumentOptions
                { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
                ?? throw new InvalidDataException($"{path} enthält kein JSON-Objekt.");
        }
        catch (JsonException e)
        {
            throw new InvalidDataException($"{path} ist kein gültiges JSON ({e.Message}).", e);
        }
    }

    /// <summary>Sichert die bisherige Datei und schreibt die neue über eine Zwischendatei; bei einem Fehler bleibt die bisherige.</summary>
    public static void Write(string path, JsonNode json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (File.Exists(path))
        {
            File.Copy(path, $"{path}.{DateTime.Now:yyyyMMdd-HHmmss}.bak", overwrite: true);
            foreach (var old in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileName(path) + ".*.bak")
                         .OrderDescending(StringComparer.Ordinal).Skip(Backups))
                File.Delete(old);
        }
        var temp = path + ".neu";
        File.WriteAllText(temp, Serialize(json));
        File.Move(temp, path, overwrite: true);
    }

    public static string Serialize(JsonNode json) =>
        json.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>Was der Agent aus diesen beiden Dateien machen würde (mit Richtlinien und Installationswerten).</summary>
    public static AgentConfiguration Simulate(JsonObject machine, JsonObject user, IRegistryReader registry)
    {
        var folder = Path.Combine(Path.GetTempPath(), "lorvalin-simulation-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var store = new LocalConfigStore(Path.Combine(folder, "machine.json"), Path.Combine(folder, "user.json"));
            File.WriteAllText(store.MachinePath, Serialize(machine));
            File.WriteAllText(store.UserPath, Serialize(user));
            return store.Loader(registry).Load();
        }
        finally
        {
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }
}
