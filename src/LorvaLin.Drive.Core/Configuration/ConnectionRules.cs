namespace LorvaLin.Drive.Core.Configuration;

/// <summary>Verbindung zu Microsoft 365: vollständig, wenn Client-ID und Tenant-ID gesetzt sind.</summary>
public static class ConnectionRules
{
    public static bool IsComplete(MachineSettings m) => IsComplete(m.ClientId, m.TenantId);

    public static bool IsComplete(string? clientId, string? tenantId) =>
        !string.IsNullOrWhiteSpace(clientId) && !string.IsNullOrWhiteSpace(tenantId);

    /// <summary>Woher Client-ID und Tenant-ID stammen, als kurzer Text.</summary>
    public static string SourceText(MachineSettings m)
    {
        string client = Text(m.Sources.GetValueOrDefault("ClientId"));
        string tenant = Text(m.Sources.GetValueOrDefault("TenantId"));
        return client == tenant ? client : $"Client-ID {client}, Tenant-ID {tenant}";
    }

    private static string Text(string? source) => source switch
    {
        null or "" or "Standard" => "Standardwert",
        "Installation" => "bei der Installation hinterlegt",
        "config.json" => "lokale Konfiguration",
        _ when source.StartsWith("Richtlinie", StringComparison.Ordinal) => "per Gruppenrichtlinie",
        _ => source,
    };
}
