namespace ELNERIA.Licensing.Model;

/// <summary>
/// Runtime context against which the license binding is matched.
/// The product is responsible for supplying the matching fields.
/// </summary>
public sealed record BindingContext
{
    /// <summary>
    /// Shared default with no tenant, no domains and no machine hash; init-only properties keep
    /// this single instance unchanged.
    /// </summary>
    public static BindingContext Empty { get; } = new();

    /// <summary>Tenant id of the current database/installation (GUID string), if product config delivered one.</summary>
    public string? TenantId { get; init; }

    /// <summary>For instance-style products: configured installation domains.</summary>
    public IReadOnlyList<string> Domains { get; init; } = [];

    /// <summary>For hardware-bound products: fingerprint of the machine.</summary>
    public string? MachineHash { get; init; }
}
