namespace LorvaLin.Drive.SharePoint;

/// <summary>Anmelde-Fehler des WAM-Brokers mit dem gewählten Fallback</summary>
public sealed record LoginFallback(string Context, string? BrokerErrorCode, string? BrokerMessage, Guid CorrelationId,
    string Fallback) {
    /// <summary>handlungsfähiger Text für den User</summary>
    public string Text =>
        $"{Context}: Fehler des WAM-Brokers ({BrokerErrorCode}: {BrokerMessage}). {Fallback}." +
        (CorrelationId != Guid.Empty ? $" Korrelations-ID {CorrelationId}." : "");

    /// <summary>Fehler des WAM-Brokers.</summary>
    public string Reason => $"{BrokerErrorCode}: {BrokerMessage}";

    /// <summary>Anmeldeweg, der statt WAM verwendet wurde.</summary>
    public string UsedMethod => "die Anmeldung im Systembrowser";

    /// <summary>Vorgang und Korrelations-ID.</summary>
    public string Detail => Context + (CorrelationId != Guid.Empty ? $", Korrelations-ID {CorrelationId}" : "");
}
