using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvaLin.Drive.Ipc;

/// <summary>
/// JSON shape of the pipe protocol: camelCase names, enums as their names,
/// names read case-insensitively (tools write raw JSON such as <c>{"command":"GetStatus"}</c>).
/// </summary>
public static class IpcJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
