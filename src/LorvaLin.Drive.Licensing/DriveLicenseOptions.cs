using ELNERIA.Licensing.Client;

namespace LorvaLin.Drive.Licensing;

/// <summary>Options of the licensing integration (host side).</summary>
public sealed record DriveLicenseOptions
{
    /// <summary>The recognized product (self-reference, shared identifiers).</summary>
    public ProductDescriptor? Descriptor { get; init; }

    /// <summary>Edition id → kid the service endpoint expects.</summary>
    public IReadOnlyDictionary<string, string>? EditionKids { get; init; }

    /// <summary>
    /// Settings of the license service client. The kid the endpoint expects for each edition is
    /// taken from EditionKids.
    /// </summary>
    public LicenseServiceOptions? ServiceOptions { get; init; }

    /// <summary>Trial store.</summary>
    public ITrialStore? TrialStore { get; init; }

    /// <summary>Registry reader of the policy provider (testable).</summary>
    public LorvaLin.Drive.Policy.IRegistryReader? Registry { get; init; }

    /// <summary>
    /// Clock used by the licensing integration. It defaults to the system clock and can be replaced
    /// with a fake TimeProvider, so time-dependent behaviour can be tested without waiting.
    /// </summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>Currently configured tenant (policy) for the tenant matching of the activation check.</summary>
    public Func<string?>? ConfiguredTenant { get; init; }

    /// <summary>Re-check interval of the asynchronous refresh (default 60 s).</summary>
    public TimeSpan CacheDuration { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Whether the trial (and the trial heartbeat) is stored on this machine (registry /
    /// HKCU). Set by the host depending on what the administrator requires of the entitlement
    /// — an enterprise requirement (server/ring/updates) means: no machine-binding footprint.
    /// </summary>
    public bool PersistTrial { get; init; } = true;
}
