using System.Runtime.InteropServices;
using System.Text;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.Licensing;
using LorvaLin.Drive.Policy;
using Microsoft.Win32;

namespace LorvaLin.Drive.Setup;

/// <summary>
/// Die Schritte, die der Installer (MSI, als SYSTEM) aufruft: Installationswerte und Autostart eintragen
/// und entfernen, ungesendete Inhalte sichern, Lizenz einspielen, Altbestand entfernen, Agenten starten.
/// </summary>
internal static class MsiCommands
{
    private const int ExitOk = 0;
    private const int ExitError = 1;

    private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Hinterlegt die Installationswerte (HKLM\SOFTWARE\dorsaria\LorvaLin.Drive: CacheRoot, ClientId, TenantId)
    /// und startet den Agent bei jeder Windows-Anmeldung.
    /// </summary>
    public static int Register(string dir, string? cache, string? client, string? tenant)
    {
        var agent = Path.Combine(Path.GetFullPath(dir), ProductInfo.AgentExeName);
        using (var machine = Registry.LocalMachine.CreateSubKey(ProductInfo.MachineKeyPath))
        {
            if (cache is not null) machine.SetValue("CacheRoot", cache);
            if (client is not null) machine.SetValue("ClientId", client);
            if (tenant is not null) machine.SetValue("TenantId", tenant);
        }
        using (var run = Registry.LocalMachine.CreateSubKey(RunKeyPath))
            run.SetValue(ProductInfo.ProductName, $"\"{agent}\"");
        Console.WriteLine("Registriert: " + agent);
        return ExitOk;
    }

    /// <summary>
    /// Entfernt den Autostart, wenn er in diesen Programmordner zeigt. Die Installationswerte bleiben für
    /// ein Update oder eine Neuinstallation erhalten.
    /// </summary>
    public static int Unregister(string dir)
    {
        using var run = Registry.LocalMachine.OpenSubKey(RunKeyPath, writable: true);
        if (run?.GetValue(ProductInfo.ProductName) is string command
            && command.Contains(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            run.DeleteValue(ProductInfo.ProductName);
        Console.WriteLine("Autostart entfernt.");
        return ExitOk;
    }

    /// <summary>
    /// Sichert ungesendete Inhalte und Journale (Ablage wie beim Export verwaister Inhalte, mit Prüfsumme):
    /// Benutzerordner der Cache-Stämme nach Ziel\{SID}\{Host}, Journale in Profilen nach Ziel\Profil\{SID}\{Host}.
    /// </summary>
    public static int BackupUnsent(IReadOnlyList<string> roots, string target)
    {
        var list = roots.Select(Environment.ExpandEnvironmentVariables).ToList();
        var places = new Dictionary<string, (string Sid, string Share)>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in list.Where(Directory.Exists))
            foreach (var userDir in Directory.EnumerateDirectories(root))
                if (Directory.Exists(Path.Combine(userDir, "ungesendet")) || File.Exists(Path.Combine(userDir, "journal.db")))
                    places[userDir] = (Path.GetFileName(userDir), target);
        var journals = Program.Journals(list, out _, out var rootUnreadable);
        foreach (var (journal, sid) in journals)
            places.TryAdd(Path.GetDirectoryName(journal)!, (sid, Path.Combine(target, "Profil")));

        var failed = rootUnreadable;
        if (rootUnreadable)
            Console.Error.WriteLine("FEHLER: Mindestens ein Cache-Stammverzeichnis ist nicht lesbar.");
        foreach (var (dir, (sid, share)) in places)
        {
            var result = OrphanExport.Export(dir, sid, Environment.MachineName, share);
            if (result.Ok)
                Console.WriteLine($"GESICHERT  {dir}: {result.Count} Dateien, {result.Bytes:N0} Bytes nach {result.Directory}");
            else
            {
                failed = true;
                Console.Error.WriteLine($"FEHLER: {dir}: {result.Error}");
            }
        }
        if (places.Count == 0)
            Console.WriteLine("Keine ungesendeten Inhalte.");
        return failed ? ExitError : ExitOk;
    }

    /// <summary>Prüft den Lizenzschlüssel (Datei oder Standardeingabe) und speichert ihn für alle Benutzer.</summary>
    public static int LicenseImport(string? file, bool stdin)
    {
        if (file is null && !stdin)
        {
            Console.Error.WriteLine("FEHLER: --file <Pfad> oder --stdin angeben.");
            return ExitError;
        }
        var text = file is not null ? Licensing.LicenseImport.ReadKeyFile(file) : Console.In.ReadToEnd();
        var tenant = new ConfigurationLoader(Program.RegistryReader).Load().Machine.TenantId;
        using var license = new DriveLicenseService(new DriveLicenseOptions
        {
            PersistTrial = false, ConfiguredTenant = () => tenant,
        });
        var result = Licensing.LicenseImport.Import(license, text ?? "", tenantId: tenant);
        if (!result.Success)
        {
            Console.Error.WriteLine("FEHLER: " + result.Message);
            return ExitError;
        }
        Console.WriteLine(result.Message);
        return ExitOk;
    }

    /// <summary>
    /// Entfernt, was eine ältere Version im Programmordner hinterlassen hat: je Zeile des Manifests ein Pfad
    /// relativ zum Programmordner (Datei oder Ordner).
    /// </summary>
    public static int LegacyCleanup(string dir, string manifest)
    {
        var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var removed = 0;
        foreach (var line in File.ReadAllLines(manifest).Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            var path = Path.GetFullPath(Path.Combine(root, line));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // nur im Programmordner
            try
            {
                if (File.Exists(path)) { File.Delete(path); removed++; }
                else if (Directory.Exists(path)) { Directory.Delete(path, true); removed++; }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"WARNUNG  {path} nicht entfernt: {ex.Message}");
            }
        }
        Console.WriteLine($"{removed} Altbestand-Einträge entfernt.");
        return ExitOk;
    }

    /// <summary>
    /// Beendet den Update-Marker und startet den Agent in jeder Sitzung mit angemeldetem Benutzer
    /// (ein schon laufender Agent beendet das zweite Exemplar selbst).
    /// </summary>
    public static int StartAgents(string dir)
    {
        if (File.Exists(UpdateMarker.DefaultPath))
            File.Delete(UpdateMarker.DefaultPath);
        var folder = Path.GetFullPath(dir);
        var agent = Path.Combine(folder, ProductInfo.AgentExeName);
        var started = 0;
        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out nint sessions, out int count))
        {
            Console.Error.WriteLine($"FEHLER: Sitzungen nicht lesbar (Fehler {Marshal.GetLastWin32Error()}).");
            return ExitError;
        }
        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(sessions + i * size);
                if (!WTSQueryUserToken(info.SessionId, out nint token))
                {
                    continue; // kein angemeldeter Benutzer
                }
                try
                {
                    if (StartAs(token, agent, folder))
                        started++;
                    else
                        Console.WriteLine($"WARNUNG  Agent in Sitzung {info.SessionId} nicht gestartet (Fehler {Marshal.GetLastWin32Error()}).");
                }
                finally
                {
                    CloseHandle(token);
                }
            }
        }
        finally
        {
            WTSFreeMemory(sessions);
        }
        Console.WriteLine($"Agent in {started} Sitzung(en) gestartet.");
        return ExitOk;
    }

    private static bool StartAs(nint token, string exe, string folder)
    {
        if (!CreateEnvironmentBlock(out nint environment, token, false))
            return false;
        try
        {
            var startup = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            if (!CreateProcessAsUser(token, exe, new StringBuilder($"\"{exe}\""), nint.Zero, nint.Zero, false,
                    CreateUnicodeEnvironment, environment, folder, ref startup, out var process))
                return false;
            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
            return true;
        }
        finally
        {
            DestroyEnvironmentBlock(environment);
        }
    }

    private const int CreateUnicodeEnvironment = 0x400;

    [DllImport("wtsapi32.dll", SetLastError = true, EntryPoint = "WTSEnumerateSessionsW")]
    private static extern bool WTSEnumerateSessions(nint server, int reserved, int version, out nint sessionInfo, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out nint token);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(nint token, string application, StringBuilder commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, int creationFlags, nint environment,
        string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public nint WinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }
}
