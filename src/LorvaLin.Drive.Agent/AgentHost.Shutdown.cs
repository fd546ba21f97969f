using LorvaLin.Drive.FileSystem;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.Core.Telemetry;
using LorvaLin.Drive.FileSystem.Admin;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Licensing;
using LorvaLin.Drive.Logging;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.SharePoint;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Agent.Session;

using DriveMapping = LorvaLin.Drive.Core.Configuration.DriveMapping;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.Agent;

internal sealed partial class AgentHost : IDisposable
{
    internal void EndSession(bool ending)
    {
        if (!ending) return;
        _sessionEnding = true;

        // Sequenz: erst halten, dann aufräumen. Der größte Verlust wäre ein Upload, den der Agent
        // wegkappt und der erst beim nächsten Start wieder einfällt; "bleibt im Journal" beschreibt
        // genau die Lage, in die sich der Nutzer macht, wenn er Abmelden und Hochladen gleichzeitig tut.
        var logoff = Logoff();
        var plan = logoff.Plan();
        if (plan.Count > 0)
        {
            string text = $"Abmeldung mit {plan.Count} offenen Einträgen ({plan.Bytes / (1024.0 * 1024):N1} MB), "
                        + $"geschätzte Restdauer {plan.Estimate.TotalSeconds:N0} s, Frist {logoff.Limit.TotalSeconds:N0} s: "
                        + (plan.Wait ? "wird fertig hochgeladen" : "Journal wird geschlossen, Rest folgt beim nächsten Start") + ".";
            _log?.Info(LogCategory.AgentLifecycle, "Abmeldung eingeleitet", text);
            Ops.Write(OperationsEvent.LogoffStarted, LogSeverity.Info, text, plan.Count, plan.Bytes);

            if (plan.Wait)
            {
                // Markerdatei aus der eigenen Hand: WM_ENDSESSION hat eine Obergrenze, auf die wir nicht
                // bauen sollen. Steht die Datei noch da, wenn der Prozess wirklich geht, fehlen Einträge,
                // und der Support sieht es ohne Ereignisanzeige.
                try { File.WriteAllText(LogoffMarker!, $"{plan.Count} Einträge, {DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)}, Host {_probe.MachineName}"); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* Markerdatei ist nice to have */ }

                var (outcome, actual) = logoff.RunAsync(plan, CancellationToken.None).GetAwaiter().GetResult();
                string verdict = $"Abmeldung {actual.TotalSeconds:N0} s aufgehalten, Ergebnis: {LogoffCoordinator.Describe(outcome)}.";
                _log?.Info(LogCategory.AgentLifecycle, "Abmeldung aufgehalten", verdict);
                Ops.Write(OperationsEvent.LogoffFinished, LogSeverity.Info, verdict, _uploads?.Uploadable().Item1);
                TryDelete(LogoffMarker!);
            }
        }
        // „Read-Cache bei Abmeldung leeren“ (Hosts ohne dauerhafte Benutzerdaten) wie der Befehl ClearReadCache; Ungesendetes bleibt.
        if (_config?.Machine.ClearReadCacheOnLogoff == true) ClearReadCacheAsync().GetAwaiter().GetResult();

        _shutdown.TrySetResult();
        // Nicht unbegrenzt auf das Ende des Dienst-Threads warten.
        _stopped.Task.Wait(TimeSpan.FromSeconds(15));
    }

    private async Task<bool> DrainAsync(TimeSpan limit, CancellationToken ct)
    {
        if (_uploads is null) return true;
        var until = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
        {
            if (_uploads.Uploadable().Item1 == 0) return true;
            _uploads.FlushNow(); // zieht den Wartezeit-Deckel und versucht gleich wieder
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
        return _uploads.Uploadable().Item1 == 0;
    }

    private AgentResponse PrepareUpdate(AgentRequest request)
    {
        int handles;
        try { handles = _sessions.ToArray().Sum(s => s.OpenHandles); }
        catch (InvalidOperationException) { handles = 1; } // Zustand unklar: lieber abweisen als einen Prozess, der noch offene Datei-Handles hat, undefiniert beenden
        var dto = UpdateReadinessDto.Evaluate(handles, _uploads?.PendingTotal ?? 0);

        // "check" darf nur abfragen, ohne Seiteneffekt. Die Abfrage fährt den Dienst nicht herunter,
        // sonst kippt jede Prüfung durch den Nutzer oder den Hintergrund-Check erst einmal den eigenen
        // Dienst — der Nutzer verliert sein Laufwerk, und die Prüfung meldet unwahr, der Dienst laufe.
        bool apply = !string.Equals(request.Text, "check", StringComparison.OrdinalIgnoreCase);
        if (dto.Accepted && apply && !_shutdown.Task.IsCompleted)
        {
            _log?.Info(LogCategory.AgentLifecycle, "Beenden für Update", dto.Reason);
            _eventLog.Write(EventIds.UpdateStopRequested, LogSeverity.Info, $"Der LorvaLin.Drive-Agent (Sitzung {_sessionId}) wird für ein Update beendet. {dto.Reason}");
            _ = Task.Run(StopForUpdateAsync);
        }
        return new AgentResponse(true, null, null) { Text = JsonSerializer.Serialize(dto, IpcJson.Options) };
    }

    private async Task StopForUpdateAsync()
    {
        try
        {
            var logoff = Logoff();
            var plan = logoff.Plan();
            if (plan.Count > 0 && plan.Wait)
            {
                var (outcome, actual) = await logoff.RunAsync(plan, CancellationToken.None).ConfigureAwait(false);
                _log?.Info(LogCategory.AgentLifecycle, "Beenden für Update", $"{actual.TotalSeconds:N0} s hochgeladen, Ergebnis: {LogoffCoordinator.Describe(outcome)}.");
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException)
        {
            _log?.Warn(LogCategory.AgentLifecycle, "Beenden für Update", "Hochladen vor dem Beenden abgebrochen ("
                + ex.Message + "); der Rest bleibt im Journal.");
        }
        _shutdown.TrySetResult();
    }

    private static readonly JsonSerializerOptions AdminJson = new(IpcJson.Options);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(2);

    private sealed record StuckActionDto
    {
        public string? Action { get; init; }
        public string? Id { get; init; }
        public string? Value { get; init; }
    }

    private sealed record DesiredDrive(string Key, Func<IMountSession> Create, EditionDrive Drive, string ReadOnlyKey, Func<IMountSession> CreateReadOnly);

}
