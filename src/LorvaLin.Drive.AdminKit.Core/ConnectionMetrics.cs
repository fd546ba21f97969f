namespace LorvaLin.Drive.AdminKit;

/// <summary>Messwerte einer Verbindungsprüfung (Median der Runden).</summary>
public sealed record ConnectionMetrics
{
    public double GraphLatencyMs { get; init; }
    public double SharePointLatencyMs { get; init; }
    public double LoginLatencyMs { get; init; }
    public double UploadMBps { get; init; }
    public double DownloadMBps { get; init; }
    public double SmallFilesPerSecond { get; init; }
    public double DurationMinutes { get; init; }
    public int Throttled { get; init; }

    /// <summary>Antwortender Microsoft-Knoten, soweit Graph ihn nennt.</summary>
    public string? FrontDoor { get; init; }

    /// <summary>Die vergleichbaren Werte für eine Ausgangsmessung.</summary>
    public IReadOnlyDictionary<string, double> AsCounters() => new Dictionary<string, double>
    {
        ["Antwortzeit Graph (ms)"] = GraphLatencyMs,
        ["Antwortzeit SharePoint (ms)"] = SharePointLatencyMs,
        ["Antwortzeit Anmeldung (ms)"] = LoginLatencyMs,
        ["Durchsatz hoch (MB/s)"] = UploadMBps,
        ["Durchsatz runter (MB/s)"] = DownloadMBps,
        ["Kleine Dateien (Dateien/s)"] = SmallFilesPerSecond,
        ["Drosselungen (Anzahl)"] = Throttled,
    };
}

/// <summary>Befunde zum Netzweg: Namensauflösung, TLS-Inspektion, Proxy, VPN, IPv6.</summary>
public sealed record NetworkFindings
{
    public IReadOnlyList<(string Name, double Ms, int V4, int V6)> Dns { get; init; } = [];
    public bool TlsInspected { get; init; }

    /// <summary>Wurzel der Zertifikatskette (Subject).</summary>
    public string? TlsRoot { get; init; }

    public bool ProxyAuthRequired { get; init; }
    public string? Proxy { get; init; }
    public string? VpnAdapter { get; init; }

    /// <summary>IPv6-Adressen werden aufgelöst, eine IPv6-Verbindung kommt aber nicht zustande.</summary>
    public bool Ipv6Half { get; init; }
}

/// <summary>Keine gültige Anmeldung im Token-Cache, und interaktiv anmelden ist nicht erlaubt.</summary>
public sealed class LoginRequiredException(string message) : Exception(message);
