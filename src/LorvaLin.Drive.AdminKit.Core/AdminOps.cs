using System.Globalization;
using System.Security.Principal;
using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Logging;
using LorvaLin.Drive.Policy;
using Microsoft.Win32;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Lokale Verwaltungsschritte des Admin-Kits ohne Agent: Quarantäne endgültig löschen, verwaiste
/// Uploads suchen und exportieren. Jeder ausgeführte Schritt steht im Betriebsprotokoll.
/// </summary>
public static class AdminOps
{
    private static IOperationsLog? _log;

    /// <summary>Läuft das Admin-Kit mit erhöhten Administratorrechten?</summary>
    public static bool IsElevatedAdmin
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Betriebsprotokoll (Kanal LorvaLin.Drive/Betrieb) — in Tests ersetzt.</summary>
    public static IOperationsLog Log
    {
        get => _log ??= new EtwOperationsLog(new WindowsEventLogWriter());
        set => _log = value;
    }

    /// <summary>SIDs der angemeldeten Benutzer (geladene Profile) — in Tests ersetzt.</summary>
    public static Func<IReadOnlySet<string>> ActiveSids { get; set; } = () =>
        Registry.Users.GetSubKeyNames().Where(s => !s.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cache-Stammverzeichnis aus der Richtlinie, Umgebungsvariablen aufgelöst.</summary>
    public static string CacheRoot() =>
        Environment.ExpandEnvironmentVariables(new ConfigurationLoader(new WindowsRegistryReader()).Load().Machine.CacheRoot);

    /// <summary>Löscht eine Quarantäne nach der Bestätigung „VERWERFEN &lt;Anzahl&gt;“ endgültig (Ereignis 3032).</summary>
    public static AdminResult DeleteQuarantine(string folder, string confirmation, string reason)
    {
        var typed = confirmation.Trim();
        if (!typed.StartsWith("VERWERFEN ", StringComparison.Ordinal)
            || !int.TryParse(typed["VERWERFEN ".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var count)
            || !QuarantineFiles.ConfirmationMatches(typed, count))
        {
            return AdminResult.Fail("Bestätigung fehlt: „VERWERFEN <Anzahl>“ eintippen.");
        }
        var result = QuarantineFiles.Delete(folder, count, reason);
        if (result.Ok)
        {
            Log.Write(OperationsEvent.QuarantineDeleted, LogSeverity.Warning,
                $"Quarantäne {folder} endgültig gelöscht: {result.Count} Dateien, Begründung „{reason}“.", result.Count, result.Bytes);
        }
        return result;
    }

    /// <summary>Benutzerordner ohne angemeldeten Benutzer mit ungesendeten Inhalten oder einem Journal bis 0.6.x.</summary>
    public static IReadOnlyList<(string Sid, int Files, long Bytes, bool Legacy)> FindOrphans(string cacheRoot) =>
        OrphanExport.FindOrphans(cacheRoot, ActiveSids());

    /// <summary>Kopiert die verwaisten Inhalte eines Benutzers auf die Freigabe; am Host bleibt alles liegen (Ereignis 3033).</summary>
    public static AdminResult ExportOrphans(string cacheRoot, string sid, string share)
    {
        var result = OrphanExport.Export(Path.Combine(cacheRoot, sid), sid, Environment.MachineName, share);
        if (result.Ok)
        {
            Log.Write(OperationsEvent.OrphanedUploadsExported, LogSeverity.Info,
                $"Verwaiste Uploads von {sid} exportiert nach {result.Directory}: {result.Count} Dateien.", result.Count, result.Bytes);
        }
        return result;
    }
}
