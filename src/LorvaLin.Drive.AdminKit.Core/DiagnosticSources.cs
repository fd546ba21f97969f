using Microsoft.Win32;

namespace LorvaLin.Drive.AdminKit;

/// <summary>Was in ein <see cref="DiagnosticPackage" /> eingeht.</summary>
public sealed record DiagnosticSources
{
    private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    /// <summary>Tage des Agent-Protokolls.</summary>
    public int Days { get; init; } = 7;

    /// <summary>Cache-Stammverzeichnis\{SID} je Benutzer (log.db, Journal bis 0.6.x).</summary>
    public IEnumerable<string> HostUserRoots { get; init; } = [];

    /// <summary>Journale im Profil (%LOCALAPPDATA%\LorvaLin.Drive\journal.db).</summary>
    public IEnumerable<string> ProfileJournals { get; init; } = [];

    /// <summary>Umgebung für den Kurzlauf des Bereitschaftschecks; null = ohne.</summary>
    public IReadinessEnvironment? Readiness { get; init; }

    /// <summary>Leistungsindikatoren, Ereignisprotokolle und Anmeldespuren über externe Programme.</summary>
    public bool RunExternal { get; init; }

    /// <summary>Ordner mit Get-AnmeldeSpuren.ps1.</summary>
    public string? ToolsDirectory { get; init; }

    /// <summary>Programmordner von LorvaLin.Drive (Versionen der Programmdateien).</summary>
    public string ProgramDirectory { get; init; } = "";

    /// <summary>Quellen dieses Rechners; mit <paramref name="sid" /> nur dieser Benutzer.</summary>
    public static DiagnosticSources ForThisMachine(string cacheRoot, string? sid) => new()
    {
        HostUserRoots = Directory.Exists(cacheRoot)
            ? Directory.EnumerateDirectories(cacheRoot, sid ?? "S-1-5-*").ToList()
            : [],
        ProfileJournals = ProfileJournalsOf(sid),
        Readiness = new WindowsReadinessEnvironment(),
        RunExternal = true,
        ToolsDirectory = AppContext.BaseDirectory,
        ProgramDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LorvaLin.Drive"),
    };

    private static List<string> ProfileJournalsOf(string? sid)
    {
        var journals = new List<string>();
        using var list = Registry.LocalMachine.OpenSubKey(ProfileListKey);
        foreach (var name in list?.GetSubKeyNames() ?? [])
        {
            if (sid is null ? !name.StartsWith("S-1-5-21-", StringComparison.Ordinal) : !name.Equals(sid, StringComparison.OrdinalIgnoreCase)) { continue; }
            using var profile = list!.OpenSubKey(name);
            if (profile?.GetValue("ProfileImagePath") is not string image) { continue; }
            var journal = Path.Combine(Environment.ExpandEnvironmentVariables(image), "AppData", "Local", "LorvaLin.Drive", "journal.db");
            if (File.Exists(journal)) { journals.Add(journal); }
        }
        return journals;
    }
}
