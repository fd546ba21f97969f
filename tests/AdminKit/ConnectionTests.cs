using System.Collections.Concurrent;
using LorvaLin.Drive.AdminKit;

namespace LorvaLin.Drive.Tests.AdminKit;

public sealed class ConnectionTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lorvalin-verbindung-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Ziel mit festen Zeiten: Graph 80/120 ms, große Datei 0,5 s hoch, 0,25 s runter.</summary>
    private sealed class Target : IConnectionTarget
    {
        private int _pings;
        public ConcurrentBag<string> Uploaded { get; } = [];
        public bool FailUpload { get; init; }
        public bool CleanedUp { get; private set; }
        public int Throttled => 2;

        public Task<(double Ms, string? FrontDoor)> PingGraphAsync(CancellationToken ct) =>
            Task.FromResult<(double, string?)>((++_pings % 2 == 0 ? 120 : 80, "FRA"));
        public Task<double> PingSharePointAsync(CancellationToken ct) => Task.FromResult(150d);
        public Task<double> PingLoginAsync(CancellationToken ct) => Task.FromResult(900d);
        public Task<double> UploadAsync(string name, byte[] content, CancellationToken ct)
        {
            if (FailUpload) { throw new HttpRequestException("Verbindung getrennt"); }
            Uploaded.Add(name);
            return Task.FromResult(0.5);
        }
        public Task<double> DownloadAsync(string name, CancellationToken ct) => Task.FromResult(0.25);
        public Task CleanupAsync(CancellationToken ct) { CleanedUp = true; return Task.CompletedTask; }
    }

    [Fact]
    public async Task Measurement_gives_medians_findings_report_and_baseline()
    {
        var target = new Target();
        var m = await new ConnectionCheck(target).MeasureAsync(rounds: 2, smallFiles: 5, largeMB: 1, CancellationToken.None);

        Assert.Equal((100d, 150d, 900d, 2d, 4d, 2, "FRA"),
            (m.GraphLatencyMs, m.SharePointLatencyMs, m.LoginLatencyMs, m.UploadMBps, m.DownloadMBps, m.Throttled, m.FrontDoor));
        Assert.Equal(2 + 2 * 5, target.Uploaded.Count);
        Assert.Contains("klein-1-4.txt", target.Uploaded);
        Assert.True(target.CleanedUp);

        var baselineFile = new Baseline("Zentrale Köln", DateTime.UtcNow, "PC-1", m.AsCounters()).Save(_root);
        Assert.Equal(Path.Combine(_root, "baseline-Zentrale_Köln.json"), baselineFile);
        var findings = new NetworkFindings
        {
            Dns = [("musterfirma.sharepoint.com", 12, 2, 0), ("graph.microsoft.com", 9, 0, 0)],
            TlsRoot = "CN=Firmen-Proxy CA", TlsInspected = true,
        };
        var report = ConnectionVerdict.Build("https://musterfirma.sharepoint.com/sites/Test", m, findings, Baseline.Load(baselineFile));

        var items = report.Sections.SelectMany(s => s.Items).ToDictionary(i => i.Title);
        Assert.Equal(Light.Green, items["Antwortzeit Graph"].Light);
        Assert.Equal(Light.Yellow, items["Antwortzeit Anmeldung"].Light);
        Assert.Equal(Light.Yellow, items["Drosselungen (429/503)"].Light);
        Assert.Equal(Light.Red, items["DNS graph.microsoft.com"].Light);
        Assert.Contains("„CN=Firmen-Proxy CA“", items["TLS-Inspektion"].Detail);
        Assert.Equal("vorher 100,00, jetzt 100,00", items["Antwortzeit Graph (ms)"].Detail);
        Assert.Contains(("Antwortender Microsoft-Knoten", "FRA"), report.Facts);
        Assert.Equal(3, report.ExitCode);
        var html = report.Save(_root, "verbindung");
        Assert.True(File.Exists(html) && File.Exists(Path.ChangeExtension(html, ".md")));
    }

    [Fact]
    public async Task A_failed_measurement_still_removes_the_test_folder()
    {
        var target = new Target { FailUpload = true };
        await Assert.ThrowsAsync<HttpRequestException>(() => new ConnectionCheck(target).MeasureAsync(1, 1, 1, CancellationToken.None));
        Assert.True(target.CleanedUp);
    }
}
