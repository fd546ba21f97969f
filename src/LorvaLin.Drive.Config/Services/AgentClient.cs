using LorvaLin.Drive.Ipc;

namespace LorvaLin.Drive.Config.Services;

/// <summary>Dünne Hülle über den Agent-Pipe-Client für die Einstellungen-GUI.</summary>
public static class AgentClient
{
    /// <summary>Test-Override: wenn true, verhält sich der Client, als wäre der Agent nicht
    /// erreichbar — ohne Änderung von Produktionscode.</summary>
    internal static bool Offline { get; set; }

    /// <summary>Test-Override der Admin-Erkennung (null = real).</summary>
    internal static bool? ElevatedOverride { get; set; }

    public static async Task<AgentStatus?> GetStatusAsync(bool detail = false)
    {
        if (Offline) return null;
        try
        {
            var resp = await PipeClient.SendAsync(new AgentRequest(AgentCommand.GetStatus) { Detail = detail }, TimeSpan.FromSeconds(3));
            return resp.Ok ? resp.Status : null;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Übergibt dem Agenten die <paramref name="identities"/>, deren Laufwerke beschreibbar
    /// sein sollen. null = Agent nicht erreichbar; sonst die Erfolgsmeldung bzw. die Fehlermeldung
    /// des Agenten.</summary>
    public static async Task<string?> SetEditionWritableAsync(IReadOnlyList<string> identities)
    {
        try
        {
            var resp = await PipeClient.SendAsync(
                new AgentRequest(AgentCommand.SetEditionWritable) { Text = string.Join("\n", identities) }, TimeSpan.FromSeconds(30));
            return resp.Ok ? "Gespeichert. Die Laufwerke werden neu abgeglichen." : resp.Error;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Beauftragt den Agenten, die Laufwerkszuordnungen für <paramref name="letter"/> neu zu laden.</summary>
    public static async Task<string?> RefreshMappingsAsync(string letter)
    {
        try
        {
            var resp = await PipeClient.SendAsync(new AgentRequest(AgentCommand.RefreshMappings) { Text = letter }, TimeSpan.FromMinutes(3));
            return resp.Ok ? resp.Text ?? "Fertig." : resp.Error;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static async Task<bool> ReloadAsync()
    {
        if (Offline) return false;
        try { return (await PipeClient.SendAsync(AgentCommand.ReloadConfiguration, TimeSpan.FromSeconds(5))).Ok; }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Startet den Agenten neu: fährt den laufenden geordnet herunter
    /// (<see cref="AgentCommand.Shutdown"/>) und startet dann eine neue Instanz. Mit
    /// <paramref name="processId"/> wird auf das tatsächliche Prozessende gewartet, bevor neu
    /// gestartet wird.</summary>
    /// <returns>Die Ablehnung des Agenten, ein Hinweis oder die Erfolgsmeldung.</returns>
    public static async Task<string?> RestartAgentAsync(int? processId)
    {
        try
        {
            var resp = await PipeClient.SendAsync(AgentCommand.Shutdown, TimeSpan.FromSeconds(5));
            if (!resp.Ok) return "Der Agent hat das Beenden abgelehnt: " + (resp.Error ?? "unbekannter Fehler");
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            // Der Agent reagierte nicht oder war nicht erreichbar: der Neustart wird trotzdem versucht.
        }

        if (processId is { } pid)
        {
            try
            {
                using var old = System.Diagnostics.Process.GetProcessById(pid);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                await old.WaitForExitAsync(cts.Token);
            }
            catch (ArgumentException) { /* der Prozess ist bereits weg */ }
            catch (OperationCanceledException) { return "Der Agent hat sich innerhalb von 90 Sekunden nicht beendet (z. B. weil noch hochgeladen wird). Bitte später erneut versuchen oder ab- und wieder anmelden."; }
        }

        return StartAgent() ? "Agent neu gestartet."
            : "Der Agent wurde beendet, konnte aber nicht gestartet werden (LorvaLin.Drive.Agent.exe nicht gefunden). Bitte ab- und wieder anmelden.";
    }

    /// <summary>Setzt über den Agenten die gespeicherten Zugangsdaten zurück.
    /// "" bei Erfolg, sonst die Fehlermeldung; null = Agent nicht erreichbar.</summary>
    public static async Task<string?> ResetCredentialsAsync()
    {
        try
        {
            var resp = await PipeClient.SendAsync(AgentCommand.ResetCredentials, TimeSpan.FromSeconds(30));
            return resp.Ok ? "" : resp.Error ?? "Fehler";
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            return null;   // Agent nicht erreichbar
        }
    }

    /// <summary>Meldet einen Anmeldefehler als Log-Eintrag an den Agenten. Fire & forget.</summary>
    public static async Task ReportLoginAsync(string text)
    {
        try { await PipeClient.SendAsync(new AgentRequest(AgentCommand.UiReport) { Text = "Warning|Anmeldung|Einstellungen, " + text }, TimeSpan.FromSeconds(3)); }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException) { }
    }

    public static string? FindProgram(string exeName)
    {
        var dirs = new[]
        {
            AppContext.BaseDirectory,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LorvaLin.Drive"),
        };
        foreach (var dir in dirs)
        {
            var p = Path.Combine(dir, exeName);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    public static bool StartAgent() => Start("LorvaLin.Drive.Agent.exe", null);

    /// <summary>Öffnet die Fehlerlog-Anzeige des Client-UI.</summary>
    public static bool OpenLogViewer() => Start("LorvaLin.Drive.UI.exe", "--log");

    private static bool Start(string exe, string? args)
    {
        var path = FindProgram(exe);
        if (path is null) return false;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
        {
            Arguments = args ?? "",
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path),
        });
        return true;
    }

    public static bool IsElevated()
    {
        if (ElevatedOverride is { } o) return o;
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }
}
