using System.Diagnostics;
using System.Text.Json.Nodes;

namespace LorvaLin.Drive.Config.Services;

/// <summary>Die computerbezogene config.json: schreiben (nur als Administrator) und die App als Administrator starten.</summary>
public static class MachineConfigWriter
{
    public enum Result
    {
        Saved,
        Failed,
    }

    /// <summary>Schreibt die computerbezogenen Einstellungen; bei einem Fehler bleibt die bisherige Datei.</summary>
    public static (Result result, string detail) Write(LocalConfigStore store, JsonObject machine)
    {
        try
        {
            LocalConfigStore.Write(store.MachinePath, machine);
            return (Result.Saved, "");
        }
        catch (UnauthorizedAccessException e)
        {
            return (Result.Failed, "Keine Berechtigung (Administratorrechte nötig): " + e.Message);
        }
        catch (IOException e)
        {
            return (Result.Failed, e.Message);
        }
    }

    /// <summary>Startet diese App mit Administratorrechten (Benutzerkontensteuerung) auf der Seite „Verbindung“.</summary>
    public static (bool started, string error) StartElevatedApp()
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return (false, "Der Programmpfad der Einstellungen ist unbekannt.");
        try
        {
            Process.Start(new ProcessStartInfo(exe, "--als-administrator") { UseShellExecute = true, Verb = "runas" })?.Dispose();
            return (true, "");
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return (false, "Nicht als Administrator gestartet: " + e.Message);
        }
    }
}
