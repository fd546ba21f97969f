namespace LorvaLin.Drive.Core.Configuration;

/// <summary>
/// Entscheidungen der Entra-Registrierungsdiagnose getrennt von der Probe, damit Start-Hinweis und
/// Einstellungsmeldung aus denselben Regeln und Fakten arbeiten.
/// </summary>
public static class AadJoinRules
{
    /// <summary>Der Hinweistext für den Fall <see cref="WorkplaceJoinOnSharedHost"/>.</summary>
    public const string WorkplaceNoticeText =
        "Dieses Konto ist auf dem Terminalserver in Entra registriert. Das kann die Office-Aktivierung stören. Bitte die IT informieren.";

    /// <summary>Entra-Workplace-Join auf dem Terminalserver, unabhängig vom Domänen-Join. Alles andere —
    /// andere Rechner, anderer Jointyp — löst keinen Hinweis aus.</summary>
    public static bool WorkplaceJoinOnSharedHost(AadJoinState s, bool sharedHost)
        => sharedHost && s.Type == AadJoinType.Workplace;

    /// <summary>Hybrid gilt als gescheitert, wenn der Rechner domänengebunden ist, die hybride
    /// Konfiguration vorliegt, aber kein Geräte-Join vorhanden ist.</summary>
    public static bool HybridJoinFailed(AadJoinState s)
        => s.DomainJoined && s.HybridConfigured && s.Type != AadJoinType.Device;
}
