using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.FileSystem.Capacity;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Was alle Laufwerke einer Sitzung gemeinsam nutzen: Zugang zu SharePoint, Read-Cache,
/// Verzeichnisspeicher, Upload-Warteschlange, Protokolle und die Einstellungen des Agents.
/// Der Agent füllt es, die Laufwerkssitzungen lesen es.
/// </summary>
public sealed partial class MountServices
{
    private readonly HashSet<string> _once = new(StringComparer.Ordinal);

    public required IRemoteDriveService Remote { get; init; }
    public required ReadCache Cache { get; init; }
    public required DirectoryStore Store { get; init; }
    public required IActivityLog Log { get; init; }
    public required IEventLogWriter EventLog { get; init; }
    public int SessionId { get; init; }

    /// <summary>Datenbank mit dem Zwischenspeicher der Gruppenlaufwerke (<see cref="TeamDriveStore"/>).</summary>
    public required string JournalDatabase { get; init; }
    public required UploadQueue Uploads { get; init; }
    public required NoticeBoard Notices { get; init; }

    public MappingRefreshSettings MappingRefresh { get; set; } = new();
    public IOperationsLog Operations { get; set; } = NullOperationsLog.Instance;
    public bool AllowWrite { get; set; }
    public FileDatabaseMode FileDatabaseMode { get; set; }
    public VersioningMode VersioningMode { get; set; }
    public ResourceProfileValues Profile { get; set; } = ResourceProfileValues.For(ResourceProfile.Standard);

    /// <summary>Grund, aus dem die Lizenz das Schreiben sperrt; <c>null</c>, wenn sie es erlaubt.</summary>
    public string? LicenseWriteBlock { get; set; }

    /// <summary>Speicher-Schutz (Reserve, Budget, Bremse); ohne Zuweisung ungeprüft.</summary>
    public CapacityGuard? Capacity { get; set; }

    /// <summary>Kontingent je Website; ohne Zuweisung ungeprüft.</summary>
    public QuotaCache? Quota { get; set; }

    /// <summary>Wie lange <see cref="PrepareLetterAsync"/> auf das Freiwerden eines Buchstabens wartet.</summary>
    private static readonly TimeSpan LetterWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Wartet, bis der Laufwerksbuchstabe in dieser Sitzung frei ist (ein eben ausgehängtes Laufwerk gibt ihn
    /// mit kurzer Verzögerung frei); <c>false</c>, wenn er belegt bleibt (Netzlaufwerk, SUBST, USB-Stick).
    /// </summary>
    public async Task<bool> PrepareLetterAsync(string letter, Guid corr)
    {
        var root = letter.TrimEnd(':', '\\') + ":\\";
        var until = DateTime.UtcNow + LetterWait;
        while (Directory.Exists(root))
        {
            if (DateTime.UtcNow >= until)
            {
                Log.Write(new LogEntry
                {
                    Category = LogCategory.Mount, Severity = LogSeverity.Warning, Operation = "Laufwerksbuchstabe prüfen",
                    Result = "Belegt", DriveLetter = letter, CorrelationId = corr,
                    Message = $"Laufwerk {root} ist in dieser Sitzung bereits belegt.",
                });
                return false;
            }
            await Task.Delay(250).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary><c>true</c> beim ersten Aufruf mit diesem Schlüssel in diesem Lauf des Agents, danach <c>false</c>.</summary>
    public bool FirstTime(string key)
    {
        lock (_once) return _once.Add(key);
    }
}
