using System.Text.Json.Serialization;

namespace ELNERIA.Licensing.Model;

/// <summary>
/// Signed license payload (claims). Field names are short on purpose:
/// they travel inside license keys and offline installers.
/// The JSON form is the canonical serialization that is signed.
/// </summary>
public sealed record LicensePayload
{
    /// <summary>Current payload format version.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Payload format version; readers reject unknown versions.</summary>
    [JsonPropertyName("v")]
    public int Version { get; init; } = CurrentVersion;

    /// <summary><c>kid</c> of the signing key — determines which public key verifies this license (multi-key selection).</summary>
    [JsonPropertyName("kid")]
    public required string Kid { get; init; }

    /// <summary><c>lid</c> — globally unique license id; the key for revocation and audit.</summary>
    [JsonPropertyName("lid")]
    public required Guid LicenseId { get; init; }

    /// <summary><c>rev</c> — per-license revision (upgrade/renewal replaces by revision, never by counting keys).</summary>
    [JsonPropertyName("rev")]
    public int Revision { get; init; } = 1;

    /// <summary><c>prod</c> — product code; every product/service has its own code and its own key.</summary>
    [JsonPropertyName("prod")]
    public required string Product { get; init; }

    /// <summary><c>model</c> — licensing model (subscription, quota, …). What it enforces is defined by the product.</summary>
    [JsonPropertyName("model")]
    public required LicenseModel Model { get; init; }

    /// <summary><c>ed</c> — optional product edition (informational).</summary>
    [JsonPropertyName("ed")]
    public string? Edition { get; init; }

    /// <summary><c>cust</c> — customer display name (informational, not for authorization).</summary>
    [JsonPropertyName("cust")]
    public string? Customer { get; init; }

    /// <summary><c>cno</c> — customer number; optional functional reference carried through to invoicing.</summary>
    [JsonPropertyName("cno")]
    public string? CustomerNumber { get; init; }

    /// <summary><c>iat</c> — issued-at (UTC); together with Maintenance the complete renewal pair.</summary>
    [JsonPropertyName("iat")]
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary><c>bind</c> — target of the license: none / tenant / domains / machine.</summary>
    [JsonPropertyName("bind")]
    public LicenseBinding Binding { get; init; } = LicenseBinding.None;

    /// <summary><c>seats</c> — quota: number of pseudonymous seats (who/what bucket resolution stays product-specific).</summary>
    [JsonPropertyName("seats")]
    public int? Seats { get; init; }

    /// <summary><c>until</c> — term: end of the term (<c>null</c> = unlimited term/subscription).</summary>
    [JsonPropertyName("until")]
    public DateOnly? Until { get; init; }

    /// <summary><c>runs</c> — runs/executions: total run quota (<c>null</c> = no count limit).</summary>
    [JsonPropertyName("runs")]
    public int? Runs { get; init; }

    /// <summary><c>maint</c> — support/maintenance end (renewal gate for updates; may lie in the past without invalidating the license).</summary>
    [JsonPropertyName("maint")]
    public DateOnly? Maintenance { get; init; }

    /// <summary><c>grace</c> — grace period in days after the term ends (0/absent = hard expiry).</summary>
    [JsonPropertyName("grace")]
    public int? GraceDays { get; init; }

    /// <summary><c>notice</c> — expiry warning lead in days (default per product, typically 30; customer-specific: 60/90).</summary>
    [JsonPropertyName("notice")]
    public int? NoticeDays { get; init; }

    /// <summary><c>opts</c> — optional modules/switches per product; unknown ones are ignored.</summary>
    [JsonPropertyName("opts")]
    public IReadOnlyList<LicenseOption> Options { get; init; } = [];

    /// <summary>End of maintenance as far as the <em>model</em> is concerned: subscription → none (it ends with the
    /// term); quota/term/trial → explicit maintenance, else the term end; others → explicit maintenance.</summary>
    [JsonIgnore]
    public DateOnly? EffectiveMaintenance => Model switch
    {
        LicenseModel.Subscription => null,
        LicenseModel.Quota or
        LicenseModel.Term or
        LicenseModel.Trial => Maintenance ?? Until,
        _ => Maintenance,
    };
}
