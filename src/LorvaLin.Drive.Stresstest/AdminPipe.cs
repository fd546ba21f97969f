/*
 * Sends one newline-terminated JSON request over the admin named pipe of the current Windows
 * session and returns the reply's text property, turning connection, timeout, access and parse
 * failures into null.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace LorvaLin.Drive.Stresstest;

/// <summary>Einzelanfrage an den Admin-Kanal der eigenen Sitzung.</summary>
internal static class AdminPipe
{
    /// <summary>Sendet einen Befehl; im Erfolgsfall der Rohtext der Nutzlast-Antwort, sonst null.</summary>
    public static string? Send(string command, string? text)
    {
        try
        {
            var session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            // The pipe name carries the session id, so the request goes to the agent running in
            // the same logon session.
            using var c = new NamedPipeClientStream(".", "LorvaLin.Drive.Admin." + session, PipeDirection.InOut);
            c.Connect(3000);
            // text is serialized as a JSON string or null, and the trailing newline ends the
            // single request line the agent reads.
            var req = $"{{\"command\":\"{command}\",\"text\":{JsonSerializer.Serialize(text)}}}\n";
            var bytes = Encoding.UTF8.GetBytes(req);
            c.Write(bytes, 0, bytes.Length);
            c.Flush();
            var r = new StreamReader(c, Encoding.UTF8).ReadLine();
            if (r == null) return null;
            using var doc = JsonDocument.Parse(r);
            // A missing text property yields null; a non-string value makes GetString throw
            // InvalidOperationException, which the catch also turns into null.
            return doc.RootElement.TryGetProperty("text", out var t) ? t.GetString() : null;
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
