using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using LorvaLin.Drive.Core;

namespace LorvaLin.Drive.Ipc;

/// <summary>
/// Client for the admin endpoint (<see cref="PipeServer.AdminName" />):
/// power commands gated by the elevated administrator identity.
/// </summary>
public static class AdminPipeClient
{
    /// <summary>Sessions with a running admin endpoint (enumeration of the pipe namespace).</summary>
    public static IReadOnlyList<int> Sessions()
    {
        // The prefix is the session-0 name minus its last character, so this only works while the
        // session number is the trailing part of the admin pipe name.
        var prefix = ProductInfo.AdminPipeName(0)[..^1];
        // Names whose suffix is not a number map to -1 and are dropped; Distinct collapses several
        // instances of the same pipe.
        return Directory.GetFiles(@"\\.\pipe\")
            .Select(Path.GetFileName)
            .Where(n => n is not null && n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(n => int.TryParse(n![prefix.Length..], out var s) ? s : -1)
            .Where(s => s >= 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Sends one request to a session's admin pipe. The optional
    /// <paramref name="verifyServer" /> check runs once connected — a failed
    /// check fails the call.
    /// </summary>
    public static async Task<AgentResponse> SendAsync(int session, AgentRequest request,
        TimeSpan timeout, CancellationToken ct = default,
        Func<NamedPipeClientStream, string?>? verifyServer = null)
        => await SendAsync(ProductInfo.AdminPipeName(session), request, timeout, ct, verifyServer)
            .ConfigureAwait(false);

    internal static async Task<AgentResponse> SendAsync(string pipeName,
        AgentRequest request, TimeSpan timeout, CancellationToken ct,
        Func<NamedPipeClientStream, string?>? verifyServer = null)
    {
        // One budget covers connect, write and read together; the caller's token can also end the
        // call early.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        await using var client = new NamedPipeClientStream(
            ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

        // Unlike PipeClient, no CurrentUserOnly option is used, so the server is checked only
        // through verifyServer, and before any request bytes are sent.
        await client.ConnectAsync(cts.Token).ConfigureAwait(false);
        var fault = verifyServer?.Invoke(client);
        if (fault is not null) throw new UnauthorizedAccessException(fault);

        var json = JsonSerializer.Serialize(request, IpcJson.Options) + "\n";
        await client.WriteAsync(Encoding.UTF8.GetBytes(json), cts.Token).ConfigureAwait(false);
        await client.FlushAsync(cts.Token).ConfigureAwait(false);

        using var reader = new StreamReader(client, Encoding.UTF8);
        var line = await reader.ReadLineAsync(cts.Token).ConfigureAwait(false)
                   ?? throw new IOException("Keine Antwort vom Agent.");
        return JsonSerializer.Deserialize<AgentResponse>(line, IpcJson.Options)
               ?? throw new IOException("Ungültige Antwort vom Agent.");
    }
}
