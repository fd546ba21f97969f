using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LorvaLin.Drive.Ipc;

/// <summary>Read license information from the running engine.</summary>
public sealed record LicenseDto
{
    public required string Status { get; init; }

    /// <summary>Human-readable status.</summary>
    public required string StatusText { get; init; }

    /// <summary>Longer explanation or instruction for the status.</summary>
    public required string Message { get; init; }

    /// <summary>Days left until expiry; grace days once expired; null when perpetual.</summary>
    public int? DaysLeft { get; init; }

    public DateTime? ExpiresUtc { get; init; }

    /// <summary>End of grace period; set while the license has run out.</summary>
    public DateTime? GraceEndsUtc { get; init; }

    /// <summary>False while new drives may not be added.</summary>
    public bool NewDrivesAllowed { get; init; } = true;

    /// <summary>False while changes may not be made.</summary>
    public bool NewChangesAllowed { get; init; } = true;

    public string? Notice { get; init; }

    public string? Customer { get; init; }

    public int? Seats { get; init; }

    public string? Model { get; init; }

    public string? Source { get; init; }

    public string? LicenseId { get; init; }

    /// <summary>Problem found with the key, if any.</summary>
    public string? KeyProblem { get; init; }

    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Ignored { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> HeldBackDrives { get; init; } = Array.Empty<string>();

    public string? LimitedEdition { get; init; }

    public string? EditionLimits { get; init; }

    public string? EditionSummary { get; init; }

    public IReadOnlyList<EditionDriveDto> EditionDrives { get; init; } = Array.Empty<EditionDriveDto>();
    public string? SupportNote { get; init; }
    public string? UpgradeUrl { get; init; }
    public string? RequestUrl { get; init; }

    /// <summary>The sales offer text.</summary>
    public string? OfferText { get; init; }
}

public sealed record EditionDriveDto(string Letter, string Name, string Identity, bool Chosen, bool Selectable, string State, string? Reason);
