using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace LorvaLin.Drive.Stresstest;

/// <summary>Einzelanfrage an die Pipe des Agenten der eigenen Sitzung (LorvaLin.Drive.{Sitzung}).</summary>
internal static class AgentPipe
{
    /// <summary>Sendet einen Befehl; im Erfolgsfall der Rohtext der Nutzlast-Antwort, sonst null.</summary>
    public static string? Send(string command, string? text = null)
        => Request(command, text) is { } r && r.TryGetProperty("text", out var t) ? t.GetString() : null;

    /// <summary>Cache-Budget des Agenten in Bytes laut Status (status.cacheBudgetBytes), sonst null.</summary>
    public static long? CacheBudget()
        => Request("GetStatus", null) is { } r && r.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.Object
           && s.TryGetProperty("cacheBudgetBytes", out var b) && b.TryGetInt64(out var bytes) ? bytes : null;

    private static JsonElement? Request(string command, string? text)
    {
        try
        {
            var session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            using var c = new NamedPipeClientStream(".", "LorvaLin.Drive." + session, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            c.Connect(3000);
            var req = $"{{\"command\":\"{command}\",\"text\":{JsonSerializer.Serialize(text)}}}\n";
            var bytes = Encoding.UTF8.GetBytes(req);
            c.Write(bytes, 0, bytes.Length);
            c.Flush();
            var r = new StreamReader(c, Encoding.UTF8).ReadLine();
            if (r == null) return null;
            using var doc = JsonDocument.Parse(r);
            return doc.RootElement.Clone();
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
