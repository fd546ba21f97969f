using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.Agent;

internal sealed partial class AgentHost
{
    /// <summary>
    /// Prüft alle 10 Sekunden, ob das Tray-Programm läuft, bis der Agent beendet wird.
    /// </summary>
    private async Task SuperviseTrayAsync()
    {
        while (!_shutdown.Task.IsCompleted)
        {
            try
            {
                // Während der Abmeldung endet auch das Tray-Programm: dann nicht neu starten.
                if (!_sessionEnding) _tray?.Tick(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                _log?.Write(new LogEntry
                {
                    Category = LogCategory.AgentLifecycle,
                    Severity = LogSeverity.Warning,
                    Operation = "Tray-Programm überwachen",
                    Result = "Fehler",
                    ErrorText = ex.Message
                });
            }

            await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(10)), _shutdown.Task).ConfigureAwait(false);
        }
    }
}
