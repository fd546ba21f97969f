namespace LorvaLin.Drive.SharePoint;

/// <summary>Anmelde-Fehler des WAM-Brokers mit dem gewählten Fallback</summary>
public sealed record LoginFallback(string Context, string? BrokerErrorCode, string? BrokerMessage, Guid CorrelationId,
    string Fallback) {
    /// <summary>handlungsfähiger Text für den User</summary>
    public string Text =>
        $"{Context}: Fehler des WAM-Brokers ({BrokerErrorCode}: {BrokerMessage}). {Fallback}." +
        (CorrelationId != Guid.Empty ? $" Korrelations-ID {CorrelationId}." : "");
}
