using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Prüft den Netzweg zu SharePoint, Graph und zur Anmeldung: Namensauflösung, Wurzel der
/// Zertifikatskette (TLS-Inspektion), Proxy und Proxy-Anmeldung, VPN-Adapter und IPv6-Halbbetrieb.
/// </summary>
public static class NetworkProbe
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    public static async Task<NetworkFindings> RunAsync(string host, CancellationToken ct)
    {
        var dns = new List<(string Name, double Ms, int V4, int V6)>();
        IPAddress[] hostAddresses = [];
        foreach (var name in new[] { host, "graph.microsoft.com", "login.microsoftonline.com" })
        {
            var sw = Stopwatch.StartNew();
            IPAddress[] addresses;
            try { addresses = await Dns.GetHostAddressesAsync(name, ct).ConfigureAwait(false); }
            catch (SocketException) { addresses = []; }
            dns.Add((name, sw.Elapsed.TotalMilliseconds,
                addresses.Count(a => a.AddressFamily == AddressFamily.InterNetwork),
                addresses.Count(a => a.AddressFamily == AddressFamily.InterNetworkV6)));
            if (name == host) { hostAddresses = addresses; }
        }

        var target = new Uri("https://" + host + "/");
        var proxyUri = HttpClient.DefaultProxy.GetProxy(target);
        string? proxy = proxyUri is null || proxyUri == target ? null : proxyUri.Authority;
        var proxyAuth = false;
        if (proxy is not null)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, target);
                using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
                proxyAuth = response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired;
            }
            catch (HttpRequestException ex)
            {
                proxyAuth = ex.StatusCode == HttpStatusCode.ProxyAuthenticationRequired;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }
        }

        // Zertifikatskette und Adapter nur über die direkte Verbindung; über einen Proxy sieht man dessen Kette nicht.
        string? root = null;
        string? vpn = null;
        var v4 = hostAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        if (proxy is null && v4 is not null)
        {
            using var tcp = new TcpClient(AddressFamily.InterNetwork);
            if (await ConnectAsync(tcp, v4, ct).ConfigureAwait(false))
            {
                vpn = Adapter((tcp.Client.LocalEndPoint as IPEndPoint)?.Address);
                using var ssl = new SslStream(tcp.GetStream(), false, (_, _, chain, _) =>
                {
                    root = chain?.ChainElements.Count > 0 ? chain.ChainElements[^1].Certificate.Subject : null;
                    return true;
                });
                try { await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException) { }
            }
        }

        var ipv6Half = false;
        var v6 = hostAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6);
        if (v6 is not null && v4 is not null)
        {
            using var tcp6 = new TcpClient(AddressFamily.InterNetworkV6);
            ipv6Half = !await ConnectAsync(tcp6, v6, ct).ConfigureAwait(false);
        }

        return new NetworkFindings
        {
            Dns = dns,
            TlsRoot = root,
            TlsInspected = root is not null && !ConnectionVerdict.IsMicrosoftRoot(root),
            Proxy = proxy,
            ProxyAuthRequired = proxyAuth,
            VpnAdapter = vpn,
            Ipv6Half = ipv6Half,
        };
    }

    private static async Task<bool> ConnectAsync(TcpClient client, IPAddress address, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ConnectTimeout);
        try
        {
            await client.ConnectAsync(address, 443, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is SocketException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return false;
        }
    }

    /// <summary>Name des Adapters mit der lokalen Adresse, wenn er ein VPN-Adapter ist.</summary>
    private static string? Adapter(IPAddress? local)
    {
        if (local is null) { return null; }
        var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
            n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(local)));
        return nic is not null && (nic.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
                                   || nic.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase))
            ? nic.Name
            : null;
    }
}
