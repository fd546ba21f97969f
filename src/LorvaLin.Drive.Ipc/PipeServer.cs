using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using LorvaLin.Drive.Core;

namespace LorvaLin.Drive.Ipc;

/// <summary>
/// Named-pipe server that serves requests from user processes in the agent.
/// Every client of a pipe is authorized individually once it is connected
/// (<see cref="UserCheck" /> by the session of its process,
/// <see cref="AdminCheck" /> by its elevation). Requests are newline-delimited
/// JSON (<see cref="IpcJson" />); the handler returns the response.
/// </summary>
/// <remarks>
/// Client authentication is session-based: a pipe belongs to the user session
/// identified by its session number. Processes from other sessions are
/// rejected. (Other processes in the same session are in the security domain
/// of the user anyway.)
/// </remarks>
public sealed class PipeServer : IAsyncDisposable
{
    /// <summary>Session this process runs in — defines the agent endpoint.</summary>
    public static int Session { get; } = Process.GetCurrentProcess().SessionId;

    public static string Name { get; } = ProductInfo.PipeName(Session);
    public static string AdminName { get; } = ProductInfo.AdminPipeName(Session);

    private readonly string _name;
    private readonly PipeSecurity _security;
    private readonly Func<NamedPipeServerStream, string?> _authorize;
    private readonly Func<AgentRequest, Task<AgentResponse>> _handler;
    private readonly Func<Func<AgentResponse, Task>, CancellationToken, Task>? _subscribe;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private bool _isAdmin;

    public PipeServer(
        Func<AgentRequest, Task<AgentResponse>> handler,
        Func<Func<AgentResponse, Task>, CancellationToken, Task>? subscribe = null)
        : this(Name,
               PipeSecurityPolicy.ForUser(PipeSecurityPolicy.CurrentUser()),
               s => UserCheck(s, Session, null),
               handler, subscribe)
    {
    }

    internal PipeServer(string name, PipeSecurity security,
        Func<NamedPipeServerStream, string?> authorize,
        Func<AgentRequest, Task<AgentResponse>> handler,
        Func<Func<AgentResponse, Task>, CancellationToken, Task>? subscribe)
    {
        _name = name;
        _security = security;
        _authorize = authorize;
        _handler = handler;
        _subscribe = subscribe;
    }

    /// <summary>Admin endpoint: own service SID with elevation proof.</summary>
    public static PipeServer ForAdmin(Func<AgentRequest, Task<AgentResponse>> handler)
        => new(AdminName, PipeSecurityPolicy.ForAdmin(PipeSecurityPolicy.CurrentUser()),
               AdminCheck, handler, null) { _isAdmin = true };

    /// <summary>A connection was rejected (wrong session, not elevated) — reason.</summary>
    public event Action<string>? Rejected;

    internal static string? UserCheck(NamedPipeServerStream server, int session,
        Func<uint, int?>? sessionOf)
    {
        uint? pid = PipeSecurityPolicy.ClientProcessId(server);
        if (pid is null) return "Prozess des Clients nicht ermittelbar";
        int? clientSession = (sessionOf ?? PipeSecurityPolicy.SessionOf)(pid.Value);
        return clientSession == session ? null :
            $"Client (PID {pid}) aus Sitzung {clientSession?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"}, erwartet Sitzung {session}";
    }

    internal static string? AdminCheck(NamedPipeServerStream server)
    {
        return PipeSecurityPolicy.ClientIsElevatedAdmin(server)
            ? null
            : $"Client (PID {PipeSecurityPolicy.ClientProcessId(server)}) ist kein Administrator mit erhöhten Rechten";
    }

    public void Start() => _loop = Task.Run(() => AcceptLoopAsync(_cts.Token));

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        bool first = true;
        bool squatReported = false;
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // The first instance may not coexist with another process
                // owner: this makes a squatted pipe name fail loudly instead
                // of silently sharing the endpoint with a foreign process.
                var options = PipeOptions.Asynchronous
                              | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None);
                server = NamedPipeServerStreamAcl.Create(
                    _name,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    options,
                    0, 0,
                    _security,
                    HandleInheritability.None,
                    default);
                first = false;

                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                var connected = server;
                server = null; // ownership passes to the handler task
                _ = Task.Run(() => HandleAsync(connected, ct), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (first && !squatReported)
                {
                    // Another owner holds the pipe name — surface it once
                    // instead of silently serving nobody, then keep retrying.
                    squatReported = true;
                    Rejected?.Invoke($"Pipe {_name} ist bereits von einem anderen Prozess belegt ({ex.Message}); neuer Versuch in Kürze.");
                }
                try { await Task.Delay(first ? 5000 : 500, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            finally
            {
                server?.Dispose();
            }
        }
    }

    private async Task HandleAsync(NamedPipeServerStream stream, CancellationToken ct)
    {
        // The pipe handle must be closed on EVERY exit path, including the
        // early rejections below — otherwise a dropped client leaks a handle.
        await using var streamHolder = stream;
        try
        {
            // The client is authorized once the connection exists.
            var rejection = _authorize(stream);
            if (rejection is not null)
            {
                Rejected?.Invoke($"Verbindung zu {_name} abgewiesen: {rejection}.");
                return;
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
            var line = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
            if (line is null) return;

            AgentResponse response;
            try
            {
                var request = JsonSerializer.Deserialize<AgentRequest>(line, IpcJson.Options)
                              ?? throw new InvalidDataException("Leere Anfrage");
                // The caller SID is always set by the server: on the admin pipe
                // the kernel-verified elevated SID, elsewhere none — callers
                // cannot supply it themselves
                request = request with { CallerSid = _isAdmin ? PipeSecurityPolicy.ClientSid(stream) : null };

                // Alert stream: the handler pushes a response per event over
                // this connection until the client closes it (session-bound,
                // same authorization as every other request)
                if (request.Command == AgentCommand.Subscribe && _subscribe is { } subscribe)
                {
                    await subscribe(async r =>
                    {
                        var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(r, IpcJson.Options) + "\n");
                        await stream.WriteAsync(json, ct).ConfigureAwait(false);
                        await stream.FlushAsync(ct).ConfigureAwait(false); // no buffering for a live stream
                    }, ct).ConfigureAwait(false);
                    return;
                }

                response = await _handler(request).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response = new AgentResponse(false, ex.Message, null);
            }

            var outBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, IpcJson.Options) + "\n");
            // Die Frist gilt dem Lesen der Anfrage; lange Befehle (Not-Aus, Re-Import) antworten später.
            await stream.WriteAsync(outBytes, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // client disconnected or sent malformed data — just drop it
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
        {
            try { await _loop.ConfigureAwait(false); }
            catch (Exception) { /* loop already failed — nothing left to clean up */ }
        }
        _cts.Dispose();
    }
}
