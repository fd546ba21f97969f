namespace LorvaLin.Drive.Core.Configuration;

#if DUPLICATE_TYPES // built from DriveConfiguration.cs
/// <summary>Domänenbeitritt-Typ des Geräts.</summary>
public enum AadJoinType
{
    /// <summary>Nicht Entra-verbunden.</summary>
    None = 0,
    /// <summary>Nur Entra-ID-joined.</summary>
    AadJoined = 1,
    /// <summary>Entra-ID-Registrierung (Workplace).</summary>
    AadRegistered = 2,
    /// <summary>Hybrid Entra-ID-joined.</summary>
    Hybrid = 3
}
#endif

/// <summary>Zusammenfassung des Domänenbeitritts.</summary>
public sealed record AadJoinState(AadJoinType Type, string? TenantId, bool DomainJoined, bool HybridConfigured);
