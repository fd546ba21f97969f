/*
 * Immutable record of stop options set through init accessors; any property left unset keeps its
 * type's default.
 */
namespace LorvaLin.Drive.Ipc;

public sealed record StopRequestDto
{
    public IReadOnlyList<string>? Ids { get; init; }

    public string? DriveLetter { get; init; }

    public string? DriveId { get; init; }

    public bool All { get; init; }

    /// <summary>
    /// Unlike the other flags, this one starts true, so leaving it out keeps OnlyStuck set.
    /// </summary>
    public bool OnlyStuck { get; init; } = true;

    public bool WithPaths { get; init; }

    public int ConfirmedCount { get; init; }

    public string? Reason { get; init; }

    public string? QuarantineRoot { get; init; }

    public bool DiscardWithoutQuarantine { get; init; }
}
