using System.Diagnostics;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Logging;

namespace LorvaLin.Drive.Agent;

/// <summary>
/// Einstieg des Agenten: genau einmal je Windows-Anmeldung.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        var eventLog = new WindowsEventLogWriter();

        if (!TryParseDevConfig(args, out var configPath, out var error))
        {
            eventLog.Write(EventIds.ConfigurationError, LogSeverity.Error, "Der LorvaLin.Drive-Agent wurde nicht gestartet: " + error);
            return 1;
        }

        var sessionId = Process.GetCurrentProcess().SessionId;

        // Während ein Update installiert wird, startet der Agent nicht; der Installer startet
        // die neue Version danach. Der Entwicklungsstart mit eigener Konfiguration bleibt davon unberührt.
        if (configPath is null && UpdateMarker.IsActive())
        {
            eventLog.Write(EventIds.UpdateStartSkipped, LogSeverity.Info,
                "LorvaLin.Drive-Agent nicht gestartet (Sitzung " + sessionId + "): Gerade wird ein Update installiert; der Installer startet den Agent danach.");
            return 0;
        }

        using var mutex = new Mutex(initiallyOwned: true, ProductInfo.AgentMutexName(sessionId), out var createdNew);
        if (!createdNew)
        {
            // Anderes Exemplar läuft schon: kurz warten; läuft es danach noch, still beenden.
            if (!WaitForPrevious(mutex)) return 0;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            eventLog.Write(EventIds.AgentCrashed, LogSeverity.Critical,
                "Der LorvaLin.Drive-Agent wurde unerwartet beendet: " + e.ExceptionObject);

        try
        {
            using var host = new AgentHost(eventLog, sessionId, configPath);
            host.RunAsync().GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception ex)
        {
            eventLog.Write(EventIds.AgentCrashed, LogSeverity.Critical,
                "Der LorvaLin.Drive-Agent wurde wegen eines Fehlers beendet: " + ex);
            return 1;
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// <c>--config &lt;Pfad&gt;</c> ist ausschließlich für den Entwicklungsstart erlaubt.
    /// Eine installierte Kopie unter dem Programme-Ordner lehnt den Parameter ab.
    /// </summary>
    internal static bool TryParseDevConfig(string[] args, out string? path, out string? error)
    {
        path = null;
        error = null;
        if (args.Length == 0) return true;
        if (args.Length != 2 || !string.Equals(args[0], "--config", StringComparison.OrdinalIgnoreCase))
        {
            error = "Unbekannte Parameter. Erlaubt ist nur „--config <Pfad>“ (Entwicklungsstart).";
            return false;
        }

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (AppContext.BaseDirectory.StartsWith(programFiles + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            error = "„--config“ ist nur beim Entwicklungsstart erlaubt, nicht in einer Installation unter " + programFiles + ".";
            return false;
        }

        path = Path.GetFullPath(args[1]);
        if (!File.Exists(path))
        {
            error = "Konfigurationsdatei nicht gefunden: " + path;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Genau ein Versuch: der vorherige Prozess hat 20 s zum Beenden.
    /// </summary>
    private static bool WaitForPrevious(Mutex mutex)
    {
        try
        {
            return mutex.WaitOne(TimeSpan.FromSeconds(20));
        }
        catch (AbandonedMutexException)
        {
            // Der vorherige Besitzer hat ohne Freigabe beendet - jetzt gehört der Mutex uns.
            return true;
        }
    }
}
