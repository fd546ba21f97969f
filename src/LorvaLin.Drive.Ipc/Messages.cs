using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace LorvaLin.Drive.Ipc;

/// <summary>Client side of the pipe: one command per connection, line-delimited JSON.</summary>
public static class PipeClient
{
    public static Task<AgentResponse> SendAsync(AgentCommand command, TimeSpan timeout,
        CancellationToken ct = default)
        => SendAsync(new AgentRequest(command), timeout, ct);

    public static async Task<AgentResponse> SendAsync(AgentRequest request, TimeSpan timeout,
        CancellationToken ct = default)
    {
        // The timeout spans the whole exchange, not each step.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        // CurrentUserOnly makes the connection succeed only when the pipe belongs to the current
        // user.
        await using var client = new NamedPipeClientStream(
            ".", PipeServer.Name, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

        await client.ConnectAsync(cts.Token).ConfigureAwait(false);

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

/// <summary>
/// Live alert stream from the agent: one Subscribe request, then the agent
/// pushes a response per event over the same connection until it or the
/// client ends. Runs until cancellation, the connection drops or the agent
/// goes away.
/// </summary>
public static class PipeSubscription
{
    public static async Task RunAsync(Action<AgentResponse> onUpdate, CancellationToken ct)
    {
        await using var client = new NamedPipeClientStream(
            ".", PipeServer.Name, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // The 5-second limit applies to connecting only; the source is disposed afterwards so its
        // timer cannot cut off the open-ended stream.
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connect.CancelAfter(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(connect.Token).ConfigureAwait(false);
        }

        var json = JsonSerializer.Serialize(new AgentRequest(AgentCommand.Subscribe), IpcJson.Options) + "\n";
        await client.WriteAsync(Encoding.UTF8.GetBytes(json), ct).ConfigureAwait(false);
        await client.FlushAsync(ct).ConfigureAwait(false);

        using var reader = new StreamReader(client, Encoding.UTF8);
        while (!ct.IsCancellationRequested)
        {
            // On cancellation this throws rather than returning, so the loop test only catches
            // cancellation between lines.
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null) break; // stream ended — agent gone
            // A "null" line deserializes to null and is skipped; malformed JSON throws and ends
            // the subscription.
            var response = JsonSerializer.Deserialize<AgentResponse>(line, IpcJson.Options);
            if (response is not null) onUpdate(response);
        }
    }
}
