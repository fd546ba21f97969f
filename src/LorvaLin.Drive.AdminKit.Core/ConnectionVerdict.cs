/*
 * Stores per-location baseline measurements as indented JSON and turns a ConnectionMetrics plus
 * NetworkFindings into a traffic-light Report. Build adds facts and then sections in a fixed
 * order: estimated user experience derived through SaveSeconds, OpenSeconds and SmallFilesMinutes;
 * measured values rated against thresholds; network path findings; an optional day timeline and
 * baseline comparison; and finally a closing note. Every number is formatted with the German
 * culture regardless of the machine's culture. IsMicrosoftRoot checks certificate subjects against
 * a fixed list of root names.
 */
using System.Globalization;

namespace LorvaLin.Drive.AdminKit;

/// <summary>Ausgangsmessung eines Standorts, als JSON-Datei gespeichert.</summary>
public sealed record Baseline(string Location, DateTime CreatedUtc, string Host,
    IReadOnlyDictionary<string, double> Counters)
{
    /// <summary>
    /// Save and Load share these options so the round trip is symmetric; WriteIndented only affects
    /// the written text.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Each run of characters other than word characters and hyphens becomes a single underscore,
    /// so "Werk Nord/2" gives "baseline-Werk_Nord_2.json". Locations that differ only in such
    /// characters therefore share one file.
    /// </summary>
    public static string FileName(string location) =>
        "baseline-" + System.Text.RegularExpressions.Regex.Replace(location, @"[^\w\-]+", "_") + ".json";

    public string Save(string directory)
    {
        // CreateDirectory does nothing if the folder already exists, so a first save into a new
        // folder works.
        Directory.CreateDirectory(directory);
        // The name depends only on Location, so saving again for the same location replaces the
        // earlier file; the full path is returned to the caller.
        var path = Path.Combine(directory, FileName(Location));
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(this, Json));
        return path;
    }

    /// <summary>
    /// A JSON literal null deserializes to null and is turned into InvalidDataException, while
    /// malformed JSON throws from the serializer itself.
    /// </summary>
    public static Baseline Load(string path) =>
        System.Text.Json.JsonSerializer.Deserialize<Baseline>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException("Leere Baseline.");
}

/// <summary>Bewertung einer Verbindungsmessung. Die Lichter: Grün gut, Gelb achten, Rot handeln.</summary>
public static class ConnectionVerdict
{
    /// <summary>
    /// The culture is fixed: "N1" of 2.5 gives "2,5" and "N0" of 1234 gives "1.234".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Wurzeln, an denen eine Microsoft-Zertifikatskette endet.</summary>
    public static readonly string[] MicrosoftRoots =
    [
        "DigiCert Global Root G2", "DigiCert Global Root CA", "DigiCert Global Root G3",
        "Microsoft RSA Root Certificate Authority 2017", "Microsoft ECC Root Certificate Authority 2017",
        "Baltimore CyberTrust Root", "Microsoft Root Certificate Authority 2011"
    ];

    /// <summary>
    /// This is a case-insensitive substring match on "CN=" plus a root name, so "CN=DigiCert Global
    /// Root G2, O=DigiCert Inc" matches, and a null subject returns false.
    /// </summary>
    public static bool IsMicrosoftRoot(string subject) =>
        subject is not null && MicrosoftRoots.Any(r => subject.Contains("CN=" + r, StringComparison.OrdinalIgnoreCase));

    /// <summary>Dauer des Speicherns einer Datei in Sekunden: zwei Graph-Antwortzeiten plus
    /// Hochladen.</summary>
    public static double SaveSeconds(ConnectionMetrics m, double megabytes) =>
        2 * m.GraphLatencyMs / 1000 + (m.UploadMBps > 0 ? megabytes / m.UploadMBps : double.PositiveInfinity);

    /// <summary>
    /// One Graph latency plus download time: 80 ms and 4 MB/s for 5 MB gives 0.08 + 1.25 = 1.33 s.
    /// A download rate of zero or less yields infinity.
    /// </summary>
    public static double OpenSeconds(ConnectionMetrics m, double megabytes) =>
        m.GraphLatencyMs / 1000 + (m.DownloadMBps > 0 ? megabytes / m.DownloadMBps : double.PositiveInfinity);

    /// <summary>
    /// For example, 1000 files at 5 files/s gives 1000 / 5 / 60 ≈ 3.3 minutes; a rate of zero gives
    /// infinity.
    /// </summary>
    public static double SmallFilesMinutes(ConnectionMetrics m, int count) =>
        m.SmallFilesPerSecond > 0 ? count / m.SmallFilesPerSecond / 60 : double.PositiveInfinity;

    /// <summary>Übersetzt die Messung in Positionen, die ein Benutzer erlebt, und bewertet
    /// Messwerte und Netzweg.</summary>
    public static Report Build(string site, ConnectionMetrics m, NetworkFindings n, Baseline? baseline = null,
        IReadOnlyList<(DateTime At, ConnectionMetrics M)>? day = null)
    {
        var report = new Report("Verbindungsprüfung", "Verbindungsprüfung SharePoint Online");
        report.Facts.Add(("Website", site));
        // Rounded to whole minutes, so 0.67 minutes is shown as "1 min".
        report.Facts.Add(("Dauer", m.DurationMinutes.ToString("N0", De) + " min"));
        // FrontDoor stays null when no Graph ping reported a node, and the fact is then left out.
        if (m.FrontDoor is not null) { report.Facts.Add(("Antwortender Microsoft-Knoten", m.FrontDoor)); }

        // These items are always Info and extrapolate the median metrics to fixed sizes; the
        // folder estimate uses two Graph latencies per 200 entries, so 150 ms gives 0.3 s.
        var experience = new List<ReportItem>
        {
            new(Light.Info, "Word-Datei (5 MB) speichern", "dauert hier etwa " + SaveSeconds(m, 5).ToString("N1", De) + " s (im Hintergrund; die Anwendung wartet nicht)."),
            new(Light.Info, "Word-Datei (5 MB) erstmals öffnen", "etwa " + OpenSeconds(m, 5).ToString("N1", De) + " s, danach aus dem Cache sofort."),
            new(Light.Info, "1.000 kleine Dateien kopieren", "Hochladen etwa " + SmallFilesMinutes(m, 1000).ToString("N0", De) + " min (die Kopie selbst ist sofort fertig)."),
            new(Light.Info, "Ordner öffnen (erstes Mal)", "etwa " + (m.GraphLatencyMs / 1000 * 2).ToString("N1", De) + " s je 200 Einträge.")
        };
        report.Sections.Add(new ReportSection("Was Benutzer erleben werden", experience));

        // Latencies go through Rate, where lower is better. Throughput and throttling are inline
        // and higher is better: for example, upload is green from 2 MB/s, yellow from 0.5 and red
        // below that. Throttling is green at 0, yellow for 1 to 4 and red from 5. Advice is null
        // whenever the light is green.
        var measures = new List<ReportItem>
        {
            Rate("Antwortzeit Graph", m.GraphLatencyMs, 150, 400, "ms", "Hohe Antwortzeit: Netzweg prüfen (Proxy, VPN, lokaler Internetausbruch)."),
            Rate("Antwortzeit SharePoint", m.SharePointLatencyMs, 200, 500, "ms", "Hohe Antwortzeit: Netzweg prüfen."),
            Rate("Antwortzeit Anmeldung", m.LoginLatencyMs, 300, 1000, "ms", "Anmeldung langsam: Proxy bzw. TLS-Prüfung für login.microsoftonline.com ausnehmen."),
            new(m.UploadMBps >= 2 ? Light.Green : m.UploadMBps >= 0.5 ? Light.Yellow : Light.Red, "Durchsatz hoch", m.UploadMBps.ToString("N2", De) + " MB/s", m.UploadMBps >= 2 ? null : "Geringer Upload: große Dateien brauchen lange, bis sie in SharePoint sind; Bandbreitenbegrenzung erwägen."),
            new(m.DownloadMBps >= 4 ? Light.Green : m.DownloadMBps >= 1 ? Light.Yellow : Light.Red, "Durchsatz runter", m.DownloadMBps.ToString("N2", De) + " MB/s", m.DownloadMBps >= 4 ? null : "Geringer Download: erstes Öffnen großer Dateien dauert."),
            new(m.SmallFilesPerSecond >= 5 ? Light.Green : m.SmallFilesPerSecond >= 2 ? Light.Yellow : Light.Red, "Rate kleiner Dateien", m.SmallFilesPerSecond.ToString("N1", De) + " Dateien/s", m.SmallFilesPerSecond >= 5 ? null : "Viele kleine Dateien laden langsam hoch; Antwortzeit verbessern."),
            new(m.Throttled == 0 ? Light.Green : m.Throttled < 5 ? Light.Yellow : Light.Red, "Drosselungen (429/503)", $"{m.Throttled}", m.Throttled == 0 ? null : "Microsoft drosselt bereits bei der Messung: andere Werkzeuge mit derselben IP prüfen (Migration, Sicherung).")
        };
        report.Sections.Add(new ReportSection("Messwerte", measures));

        var netzweg = new List<ReportItem>();
        foreach (var (name, ms, v4, v6) in n.Dns)
        {
            // Green needs under 100 ms and at least one IPv4 address. No IPv4 address is red
            // however fast the lookup was, and a slow lookup that did resolve is yellow. The IPv6
            // count never affects the light.
            netzweg.Add(new(ms < 100 && v4 > 0 ? Light.Green : v4 == 0 ? Light.Red : Light.Yellow, "DNS " + name,
                $"{ms.ToString("N0", De)} ms, {v4} IPv4- und {v6} IPv6-Adressen",
                v4 == 0 ? "Name nicht auflösbar: DNS bzw. Proxy-Konfiguration prüfen." : null));
        }
        // In the green case a null TlsRoot is shown as "unbekannt".
        netzweg.Add(n.TlsInspected
            ? new(Light.Red, "TLS-Inspektion", "Zertifikatskette endet nicht bei Microsoft, sondern bei „" + n.TlsRoot + "“.", "SharePoint, Graph und login.microsoftonline.com von der TLS-Inspektion ausnehmen (Microsoft-Empfehlung für Microsoft 365).")
            : new(Light.Green, "TLS-Inspektion", "Keine (Wurzel " + (n.TlsRoot ?? "unbekannt") + ")."));
        // A 407 proxy challenge takes precedence over the plain proxy case. A direct connection is
        // green, and a proxy without authentication is Info with advice.
        netzweg.Add(n.ProxyAuthRequired
            ? new(Light.Red, "Proxy-Authentifizierung", "Proxy " + n.Proxy + " verlangt Anmeldung (407).", "Microsoft-365-Endpunkte ohne Proxy-Authentifizierung freigeben.")
            : new(n.Proxy is null ? Light.Green : Light.Info, "Proxy", n.Proxy is null ? "Direkte Verbindung." : "Über " + n.Proxy + ", ohne Anmeldung.", n.Proxy is null ? null : "Microsoft empfiehlt, Microsoft-365-Verkehr am Proxy vorbeizuleiten."));
        netzweg.Add(n.VpnAdapter is null
            ? new(Light.Green, "VPN-Umweg", "Nicht erkannt (soweit erkennbar).")
            : new(Light.Yellow, "VPN-Umweg", "Verkehr zu SharePoint läuft über den Adapter „" + n.VpnAdapter + "“.", "Split-Tunnel für Microsoft 365 einrichten (Optimize-Kategorie)."));
        netzweg.Add(n.Ipv6Half
            ? new(Light.Yellow, "IPv6-Halbbetrieb", "IPv6-Adressen werden aufgelöst, eine IPv6-Verbindung kommt aber nicht zustande.", "IPv6 vollständig einrichten oder für die Clients abschalten (Verzögerungen beim Verbindungsaufbau).")
            : new(Light.Green, "IPv6", "Kein Halbbetrieb erkannt."));
        report.Sections.Add(new ReportSection("Netzweg", netzweg));

        // A null or empty day list adds no section; each entry becomes one Info line labelled with
        // its HH:mm time.
        if (day is { Count: > 0 })
        {
            report.Sections.Add(new ReportSection("Tagesverlauf (alle 15 min)", day
                .Select(d => new ReportItem(Light.Info, d.At.ToString("HH:mm", De),
                    $"Graph {d.M.GraphLatencyMs.ToString("N0", De)} ms, hoch {d.M.UploadMBps.ToString("N2", De)} MB/s, runter {d.M.DownloadMBps.ToString("N2", De)} MB/s, Drosselungen {d.M.Throttled}"))
                .ToList()));
        }
        if (baseline is not null)
        {
            // Only keys present both in the baseline and in the current counters are compared, so
            // keys that exist on just one side are silently omitted.
            var now = m.AsCounters();
            report.Sections.Add(new ReportSection("Vergleich mit der Ausgangsmessung „" + baseline.Location + "“ vom " + baseline.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy", De),
                baseline.Counters.Where(c => now.ContainsKey(c.Key))
                    .Select(c => new ReportItem(Light.Info, c.Key, "vorher " + c.Value.ToString("N2", De) + ", jetzt " + now[c.Key].ToString("N2", De)))
                    .ToList()));
        }
        // This note is added to every report, whatever the results.
        report.Notes.Add("Ergänzend empfiehlt sich der allgemeine Netzwerktest von Microsoft für Microsoft 365 (connectivity.office.com). Die Werte hier sind Momentaufnahmen dieses Rechners zu dieser Zeit.");
        return report;
    }

    /// <summary>
    /// Thresholds are inclusive and lower is better: with 150/400, 150 ms is green, 151 is yellow
    /// and 401 is red. Advice is attached only when the light is not green.
    /// </summary>
    private static ReportItem Rate(string title, double value, double green, double yellow, string unit, string advice) =>
        new(value <= green ? Light.Green : value <= yellow ? Light.Yellow : Light.Red, title, value.ToString("N0", De) + " " + unit,
            value <= green ? null : advice);
}
