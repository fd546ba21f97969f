/*
 * Runs a background loop that, at random intervals, either blocks outbound traffic to the
 * SharePoint, sign-in and Graph hosts with a temporary Windows firewall rule or kills the agent
 * process returned by Metrics.FindAgent. Start removes leftover rules carrying RulePrefix before
 * the loop begins. Each disruption is logged through RunContext.Note and its time window appended
 * to RunContext.Disruptions.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;

namespace LorvaLin.Drive.Stresstest;

/// <summary>
/// Bewusste Störungen im Hintergrund: Agent hart beenden, Netzwerk ein
/// paar Minuten sperren. Alle Regeln tragen den Präfix „CTD-Stresstest“ und werden beim Ende
/// entfernt; beim Start werden alte Regeln aufgeräumt.
/// </summary>
internal sealed class Disruptions : IDisposable
{
    public const string RulePrefix = "CTD-Stresstest";
    private readonly RunContext _run;
    private readonly Random _rng;
    private readonly CancellationTokenSource _cts = new();
    private readonly string[] _hosts;
    private Task? _loop;

    public Disruptions(RunContext run, int seed, string? targetHost)
    {
        _run = run;
        _rng = new Random(seed ^ 0x5A5A5A);
        var team = targetHost ?? "sharepoint.com";
        // For example team.sharepoint.com becomes team-my.sharepoint.com; with no target host,
        // plain sharepoint.com contains no ".sharepoint.com" and stays unchanged, so the first two
        // entries are equal.
        var onedrive = team.Replace(".sharepoint.com", "-my.sharepoint.com", StringComparison.OrdinalIgnoreCase);
        _hosts = [team, onedrive, "login.microsoftonline.com", "graph.microsoft.com"];
    }

    public static bool IsAdministrator()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public void Start()
    {
        CleanupRules(_run.Note);
        if (!IsAdministrator())
            _run.Note("Störungen: keine Adminrechte – Firewall-Störungen entfallen, nur „Agent beenden“ und „zwei Schreiber“.");
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    // kurzer Lauf (unter einer Stunde): kürzere Abstände und Sperren; langer Lauf: längere
    private async Task LoopAsync(CancellationToken ct)
    {
        // Next's upper bound is exclusive: short runs wait 2–4 minutes and block 30–179 seconds,
        // long runs wait 3–8 minutes and block 30–599 seconds.
        bool shortRun = _run.Options.Duration < TimeSpan.FromHours(1);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(
                    TimeSpan.FromMinutes(shortRun ? _rng.Next(2, 5) : _rng.Next(3, 9)), ct).ConfigureAwait(false);
                // Administrator rights are checked again each round; with them, about 60 % of
                // rounds block the network, otherwise the agent is killed.
                if (IsAdministrator() && _rng.NextDouble() < 0.6)
                    await BlockNetworkAsync(
                        TimeSpan.FromSeconds(shortRun ? _rng.Next(30, 180) : _rng.Next(30, 600)), ct).ConfigureAwait(false);
                else
                    KillAgent();
            }
        }
        catch (OperationCanceledException) { }
        finally { CleanupRules(_run.Note); }
    }

    private async Task BlockNetworkAsync(TimeSpan duration, CancellationToken ct)
    {
        var ips = new List<string>();
        foreach (var host in _hosts)
        {
            try { ips.AddRange((await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false)).Select(a => a.ToString())); }
            catch (SocketException) { }
        }
        // Hosts whose DNS lookup fails are skipped; if none resolved, no rule is added and nothing
        // is recorded.
        if (ips.Count == 0) return;
        // The prefix lets CleanupRules find the rule later; run id and local time distinguish it
        // per run and second.
        var name = $"{RulePrefix}-{_run.RunId}-{DateTime.Now:HHmmss}";
        var from = DateTime.UtcNow;
        Netsh($"advfirewall firewall add rule name=\"{name}\" dir=out action=block remoteip={string.Join(',', ips.Distinct())}");
        _run.Note($"Störung: Netzwerk zu SharePoint und Anmeldung für {duration.TotalSeconds:0} s gesperrt (Regel {name}).");
        try { await Task.Delay(duration, ct).ConfigureAwait(false); }
        finally
        {
            // The finally block removes the rule and records the window even when cancellation
            // cuts the delay short.
            Netsh($"advfirewall firewall delete rule name=\"{name}\"");
            _run.Disruptions.Add((from, DateTime.UtcNow, $"Netzwerk gesperrt {duration.TotalSeconds:0} s"));
            _run.Note("Störung beendet: Netzwerk wieder frei.");
        }
    }

    private void KillAgent()
    {
        using var agent = Metrics.FindAgent();
        if (agent == null) return;
        var from = DateTime.UtcNow;
        try { agent.Kill(); _run.Note($"Störung: Agent (PID {agent.Id}) hart beendet."); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        { _run.Note("Störung: Agent ließ sich nicht beenden (" + e.Message + ")."); }
        // The recorded window extends 60 seconds past the kill and is added even when the kill
        // failed.
        _run.Disruptions.Add((from, DateTime.UtcNow.AddSeconds(60), "Agent hart beendet"));
    }

    /// <summary>Alle Stresstest-Regeln entfernen (Start, Ende, Fehlerpfade).</summary>
    public static void CleanupRules(Action<string> note)
    {
        if (!IsAdministrator()) return;
        // Rule names are taken from listing lines labelled "Regelname:" or "Rule Name:", so both
        // German and English netsh output are parsed.
        var listing = Netsh("advfirewall firewall show rule name=all");
        var names = listing.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("Regelname:", StringComparison.OrdinalIgnoreCase) || l.StartsWith("Rule Name:", StringComparison.OrdinalIgnoreCase))
            .Select(l => { var i = l.IndexOf(':') + 1; return l[i..].Trim(); })
            .Where(n => n.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase))
            .Distinct().ToList();
        foreach (var name in names)
        {
            Netsh($"advfirewall firewall delete rule name=\"{name}\"");
            note("Firewall-Regel entfernt: " + name);
        }
    }

    private static string Netsh(string arguments)
    {
        var psi = new ProcessStartInfo("netsh.exe", arguments) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.GetEncoding(850) };
        using var p = Process.Start(psi)!;
        // Reading all output before waiting avoids blocking on a full pipe; after 30 seconds the
        // output is returned whether or not netsh has exited.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(30_000);
        return output;
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most 30 seconds for the loop, whose own finally also removes rules, then
        // removes them again in case the loop did not finish.
        try { _loop?.Wait(TimeSpan.FromSeconds(30)); } catch (AggregateException) { }
        CleanupRules(_run.Note);
        _cts.Dispose();
    }
}
