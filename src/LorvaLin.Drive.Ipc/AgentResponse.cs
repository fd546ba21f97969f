namespace LorvaLin.Drive.Ipc;

/// <summary>
/// Answer of the agent to one <see cref="AgentRequest" /> (and each push of a
/// <see cref="AgentCommand.Subscribe" /> stream). <see cref="Error" /> carries the
/// agent's message, <see cref="Text" /> a command's own payload (JSON for the admin commands).
/// </summary>
public sealed record AgentResponse(bool Ok, string? Error = null, AgentStatus? Status = null)
{
    public string? Text { get; init; }

    public CachePageDto? Cache { get; init; }
}
