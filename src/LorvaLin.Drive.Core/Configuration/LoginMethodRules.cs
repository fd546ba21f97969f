using Microsoft.Win32;
using System.Threading;

namespace LorvaLin.Drive.Core.Configuration;

/// <summary>
/// Anmeldeverfahren-Regel: Auf Mehrbenutzer-Windows-Hosts erzwingt der Agent
/// das Browser-Verfahren, ohne das Konfigurationsfeld zu ändern. Arbeitsplätze mit genau einer Sitzung fahren
/// unverändert mit dem konfigurierten Verfahren.
/// </summary>
public static class LoginMethodRules
{
    /// <summary>Test-Ersatzvariable: "1" Mehrbenutzer, "0" Einzelsitzung — ohne Registry/Sitzungszählung.</summary>
    public const string TestSharedHostVariable = "LORVALIN_TEST_SHARED_HOST";
    /// <summary>
    /// Session counts are reused for 30 seconds, so frequent IsSharedHost checks do not recount
    /// sessions every time.
    /// </summary>
    private const int CounterCacheMilliseconds = 30_000;

    /// <summary>
    /// This is evaluated once per process, so changing the test variable afterwards does not change
    /// the OS result.
    /// </summary>
    private static readonly Lazy<bool> SharedHostOs = new(DetectSharedHostOs);
    private static long _sessionsTicks;
    /// <summary>
    /// A value of -1 means no session count has been taken yet.
    /// </summary>
    private static int _sessionsCached = -1;

    /// <summary>Wahr auf mehrbenutzerfähigen Windows-Hosts (Server-Installationsart oder RDSH); gecacht.</summary>
    public static bool IsSharedHostOperatingSystem => SharedHostOs.Value;

    /// <summary>Windows-Server-Installationsart oder Remote-Desktop-Session-Host-Edition.</summary>
    public static bool IsSharedHostOs(string? installationType, string? editionId) =>
        installationType?.StartsWith("Server", StringComparison.OrdinalIgnoreCase) == true ||
        string.Equals(editionId, "ServerRdsh", StringComparison.OrdinalIgnoreCase);

    /// <summary>Mehrbenutzung: Serverbetriebssystem ODER mehr als eine aktive lokale Sitzung.</summary>
    public static bool IsMultiUser(bool sharedHostOs, int interactiveSessions) =>
        sharedHostOs || interactiveSessions > 1;

    /// <summary>Wahr, wenn Serverbetriebssystem ODER mehr als eine aktive lokale Sitzung.</summary>
    public static bool IsSharedHost => IsMultiUser(SharedHostOs.Value, InteractiveSessions());

    /// <summary>Testbare Regel: auf einem Mehrbenutzer-Host immer Browser.</summary>
    public static LoginMethod Effective(LoginMethod configured, bool sharedHost) =>
        sharedHost ? LoginMethod.NurBrowser :
        configured is LoginMethod.NurBrowser or LoginMethod.NurWam or LoginMethod.WamMitRueckfall ? configured :
        LoginMethod.WamMitRueckfall;

    /// <summary>Wirksames Verfahren gemäß tatsächlicher erkannter Nutzerlage.</summary>
    public static LoginMethod Effective(LoginMethod configured) => Effective(configured, IsSharedHost);

    /// <summary>Wahr, wenn WAM konfiguriert ist, obwohl der Host mehrbenutzerfähig ist (Diagnose-Hinweis).</summary>
    public static bool WamOnSharedHost(LoginMethod configured, bool sharedHost) =>
        sharedHost && configured is LoginMethod.NurWam or LoginMethod.WamMitRueckfall;

    /// <summary>Anzeigetext für Quelle/Log: bei Mehrbenutzung wird der konfigurierte WAM-Wert ignoriert.</summary>
    public static string EffectiveText(LoginMethod configured, bool sharedHost) => configured switch
    {
        LoginMethod.Automatisch => sharedHost
            ? "Automatisch – Mehrbenutzer-Host: Nur Browser"
            : "Automatisch – Arbeitsplatz: Windows-Kontomanager, bei Fehler Browser",
        LoginMethod.NurWam or LoginMethod.WamMitRueckfall when sharedHost => LoginMethodText.DisplayName(configured) + " – auf diesem Mehrbenutzer-Host ignoriert: Nur Browser",
        _ => LoginMethodText.DisplayName(configured),
    };

    /// <summary>Wahr, wenn die Richtlinie BlockAADWorkplaceJoin auf diesem Rechner gesetzt ist.</summary>
    public static bool WorkplaceJoinBlocked()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WorkplaceJoin");
            // Only an integer value of exactly 1 blocks. A missing key or value, or any other type
            // or value, counts as not blocked.
            return key?.GetValue("BlockAADWorkplaceJoin") is int value && value == 1;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A policy that cannot be read is treated as not blocked.
            return false;
        }
    }

    /// <summary>Aktive (entsperrte, verbundene) lokale Nutzersitzungen; testbar per Ersatz-Variable.</summary>
    public static int InteractiveSessions()
    {
        string? forced = Environment.GetEnvironmentVariable(TestSharedHostVariable);
        // Only the exact strings "1" and "0" override. Any other value falls through to the real
        // count.
        if (forced is "1" or "0")
        {
            // Two sessions make IsMultiUser report multi-user, and one keeps it single-session.
            return forced == "1" ? 2 : 1;
        }

        long now = Environment.TickCount64;
        // The cache is used while less than 30 000 ms have passed. A count taken at tick 10 000 is
        // reused up to tick 39 999.
        if (_sessionsCached >= 0 && now - Interlocked.Read(ref _sessionsTicks) < CounterCacheMilliseconds)
        {
            return _sessionsCached;
        }

        // Concurrent callers may each count, and the last write wins.
        int counted = SessionCounter.Count();
        _sessionsCached = counted;
        Interlocked.Exchange(ref _sessionsTicks, now);
        return counted;
    }

    private static bool DetectSharedHostOs()
    {
        // This is the same override as the session count, so tests force both inputs the same way.
        string? forced = Environment.GetEnvironmentVariable(TestSharedHostVariable);
        if (forced is "1" or "0")
        {
            return forced == "1";
        }

        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return IsSharedHostOs(key?.GetValue("InstallationType") as string, key?.GetValue("EditionID") as string);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A host whose OS type cannot be determined is treated as multi-user (safe direction).
            return true;
        }
    }
}
