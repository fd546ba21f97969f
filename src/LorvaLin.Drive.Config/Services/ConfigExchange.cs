using System.Text.Json.Nodes;

namespace LorvaLin.Drive.Config.Services;

/// <summary>
/// Übertragbare Kopie der lokalen Konfiguration (computer- und benutzerbezogen) für die Verteilung auf andere
/// Rechner: ohne Geheimnisse (Lizenzschlüssel, Laufzeitschlüssel, Kennwörter). Richtlinienwerte stehen ohnehin
/// nicht in den Dateien.
/// </summary>
public static class ConfigExchange
{
    private const string Format = "LorvaLin.Drive-Konfiguration";

    public static JsonNode Export(JsonObject machine, JsonObject user) => new JsonObject
    {
        ["Format"] = Format,
        ["Computer"] = WithoutSecrets(machine),
        ["Benutzer"] = WithoutSecrets(user),
    };

    /// <exception cref="InvalidDataException">Die Datei ist keine exportierte Konfiguration.</exception>
    /// <exception cref="System.Text.Json.JsonException">Die Datei ist kein gültiges JSON.</exception>
    public static (JsonObject machine, JsonObject user) Import(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject root || (string?)root["Format"] != Format
            || root["Computer"] is not JsonObject machine || root["Benutzer"] is not JsonObject user)
            throw new InvalidDataException("Die Datei ist keine mit „Konfiguration exportieren“ erstellte LorvaLin.Drive-Konfiguration.");
        return ((JsonObject)machine.DeepClone(), (JsonObject)user.DeepClone());
    }

    private static JsonObject WithoutSecrets(JsonObject o)
    {
        var copy = (JsonObject)o.DeepClone();
        foreach (var key in copy.Select(p => p.Key).Where(IsSecret).ToList())
            copy.Remove(key);
        return copy;
    }

    private static bool IsSecret(string name) =>
        name.Contains("Secret", StringComparison.OrdinalIgnoreCase)
        || name.Contains("RuntimeKey", StringComparison.OrdinalIgnoreCase)
        || name.Equals("LicenseKey", StringComparison.OrdinalIgnoreCase);
}
