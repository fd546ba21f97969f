using System;
using System.Collections.Generic;
using ELNERIA.Licensing.Crypto;

namespace ELNERIA.Licensing.Client;

/// <summary>
/// What the client knows about one product at build time.
/// </summary>
public sealed record ProductDescriptor
{
    /// <summary>The product code every license is validated against.</summary>
    public required string ProductCode { get; init; }

    /// <summary>The public keys every license is verified against.</summary>
    public required IReadOnlyList<LicensePublicKey> PublicKeys { get; init; }

    /// <summary>Revoked key ids; empty by default.</summary>
    public IReadOnlyList<string> RevokedKids { get; init; } = Array.Empty<string>();

    /// <summary>The product's build date.</summary>
    public DateTimeOffset? BuildDate { get; init; }

    /// <summary>Days before a <c>valid_until</c> during which the state is <c>Notice</c> rather than <c>Valid</c>.</summary>
    public int NoticeDays { get; init; } = 30;

    /// <summary>Days after <c>valid_until</c> during which the state is <c>Grace</c>.</summary>
    public int GraceDays { get; init; } = 14;

    /// <summary>Optional key id of the trial state.</summary>
    public string? TrialKid { get; init; }

    /// <summary>Edition text → rank; higher is more; unknown editions rank 0.</summary>
    public Func<string?, int> EditionRank { get; init; } = edition => edition?.ToUpperInvariant() switch
    {
        "PROFESSIONAL" => 2,
        "STANDARD" => 1,
        _ => 0,
    };
}
