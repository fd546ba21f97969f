/*
 * Immutable request record pairing a required command with optional payload properties set at
 * initialization.
 */
namespace LorvaLin.Drive.Ipc;

public sealed record AgentRequest(AgentCommand Command)
{
    public string? Text { get; init; }

    public bool Detail { get; init; }

    public CacheQueryDto? Cache { get; init; }

    public string? CallerSid { get; init; }
}
