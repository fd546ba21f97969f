namespace LorvaLin.Drive.Core.Configuration;

/// <summary>Zusammenfassung des Domänenbeitritts.</summary>
public sealed record AadJoinState(AadJoinType Type, string? TenantId, bool DomainJoined, bool HybridConfigured);
