/*
 * Holds the fixed identifiers that the product's processes share: product and event-source names,
 * registry key paths, executable names, slot counts, and per-session mutex and pipe names. The
 * session-based helpers put the Windows session id into each name, so every logon session gets its
 * own names, and the mutexes sit in the Local\ namespace. Version is read from the assembly once,
 * when the type is first used.
 */
using System.Reflection;

namespace LorvaLin.Drive.Core;

/// <summary>
/// Zentrale Kennung des Produkts.
/// </summary>
public static class ProductInfo
{
    /// <summary>CBFS-Produkt-GUID.</summary>
    public const string CbfsProductGuid = "{5F2C6AFD-CFC7-4C56-84E6-6E801BD12C84}";

    /// <summary>Produktname.</summary>
    public const string ProductName = "LorvaLin.Drive";

    /// <summary>Ereignisquelle im Windows-Ereignisprotokoll (Anwendungsprotokoll).</summary>
    public const string EventSource = "LorvaLin.Drive";

    /// <summary>Servername der Netzlaufwerke.</summary>
    public const string NetworkServerName = "LorvaLin";

    /// <summary>Pfad der Richtlinien in der Registrierung.</summary>
    public const string PolicyKeyPath = @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive";
    /// <summary>Rechnerweite Optionen; keine Benutzerdaten.</summary>
    public const string MachineKeyPath = @"SOFTWARE\dorsaria\LorvaLin.Drive";

    public const string AgentExeName = "LorvaLin.Drive.Agent.exe";
    public const string UiExeName = "LorvaLin.Drive.UI.exe";

    public const int DriveSlotCount = 10;
    public const int ListSlotCount = 5;

    /// <summary>Globaler Schreibschutz; derzeit immer aus.</summary>
    public static bool GlobalReadOnly => false;

    /// <summary>
    /// For example, session 3 gives the mutex Local\LorvaLin.Drive.Agent.3 and the pipe
    /// LorvaLin.Drive.3.
    /// </summary>
    public static string AgentMutexName(int sessionId) => $"Local\\LorvaLin.Drive.Agent.{sessionId}";
    public static string UiMutexName(int sessionId) => $"Local\\LorvaLin.Drive.UI.{sessionId}";
    public static string PipeName(int sessionId) => $"LorvaLin.Drive.{sessionId}";
    public static string AdminPipeName(int sessionId) => $"LorvaLin.Drive.Admin.{sessionId}";

    /// <summary>Produktversion aus der Assembly-Informationsversion.</summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        // Falls back to 0.0.0 when the assembly has no informational version attribute.
        string info = typeof(ProductInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "0.0.0";
        // Drops everything from the first '+' onward, so 1.4.2+abc becomes 1.4.2. With no '+', or
        // a '+' at index 0, the string stays unchanged.
        int plus = info.IndexOf('+');
        return plus > 0 ? info[..plus] : info;
    }
}
