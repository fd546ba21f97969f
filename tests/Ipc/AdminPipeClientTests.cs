using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Ipc;

namespace LorvaLin.Drive.Tests.Ipc;

/// <summary>
/// PipeServer creates its pipes with an ACL (NamedPipeServerStreamAcl), which
/// Linux does not offer; the agent end here answers the way PipeServer does:
/// one JSON line in, one AgentResponse line out.
/// </summary>
public class AdminPipeClientTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private static async Task<AgentRequest?> AnswerOnceAsync(NamedPipeServerStream server, Func<AgentRequest, AgentResponse> handler)
    {
        await server.WaitForConnectionAsync();
        using var reader = new StreamReader(server, Encoding.UTF8, false, 4096, leaveOpen: true);
        if (await reader.ReadLineAsync() is not { } line) return null;
        var request = JsonSerializer.Deserialize<AgentRequest>(line, IpcJson.Options)!;
        await server.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(handler(request), IpcJson.Options) + "\n"));
        await server.FlushAsync();
        return request;
    }

    [Fact]
    public async Task SendAsync_carries_request_and_response_over_the_sessions_admin_pipe()
    {
        var session = Random.Shared.Next(100_000, 1_000_000);
        await using var server = new NamedPipeServerStream(ProductInfo.AdminPipeName(session), PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var agent = AnswerOnceAsync(server, r => new AgentResponse(true, null, new AgentStatus(AgentState.Running, OverallState.NoConnection))
            { Text = "Vorschau: " + r.Text });
        var request = new AgentRequest(AgentCommand.AdminStopPreview)
            { Text = "{\"all\":true}", Detail = true, Cache = new CacheQueryDto("Angebot", "size", true, 50, 100) };

        var response = await AdminPipeClient.SendAsync(session, request, Timeout);

        Assert.Equal(request, await agent);
        Assert.True(response.Ok);
        Assert.Equal("Vorschau: {\"all\":true}", response.Text);
        Assert.Equal(OverallState.NoConnection, response.Status!.Overall);
        Assert.Empty(response.Status.Drives);
    }

    [Fact]
    public async Task SendAsync_fails_without_sending_when_the_server_check_fails()
    {
        var session = Random.Shared.Next(100_000, 1_000_000);
        await using var server = new NamedPipeServerStream(ProductInfo.AdminPipeName(session), PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var agent = AnswerOnceAsync(server, _ => new AgentResponse(true));

        var ex = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => AdminPipeClient.SendAsync(session,
            new AgentRequest(AgentCommand.AdminEmergencyStop), Timeout, default, _ => "Server nicht signiert"));

        Assert.Equal("Server nicht signiert", ex.Message);
        Assert.Null(await agent);
    }
}
