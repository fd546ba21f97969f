namespace LorvaLin.Drive.Core.Storage;

/// <summary>Ergebnis der Prüfung eines Cache-Stammverzeichnisses.</summary>
public sealed record CacheRootResult(string Configured, string Expanded, CacheRootProblem Problem, string? Detail)
{
    public bool Ok => Problem == CacheRootProblem.None;

    /// <summary>Netzwerk, Wechseldatenträger und andere Dateisysteme können die Datenbanken beschädigen.</summary>
    public bool Dangerous => Problem is CacheRootProblem.Network or CacheRootProblem.Removable or CacheRootProblem.NotNtfs;

    public string Reason => Problem switch
    {
        CacheRootProblem.None => "lokaler NTFS-Datenträger",
        CacheRootProblem.Network => "liegt auf einer Netzwerkfreigabe",
        CacheRootProblem.Removable => "liegt auf einem Wechseldatenträger",
        CacheRootProblem.NotNtfs => $"kein NTFS-Datenträger ({Detail})",
        CacheRootProblem.DriveMissing => "Laufwerk nicht vorhanden",
        CacheRootProblem.NotWritable => "nicht beschreibbar",
        CacheRootProblem.NotConfigured => "nicht eingestellt",
        _ => "kein gültiger lokaler Pfad" + (Detail is null ? "" : $" ({Detail})"),
    };
}

/// <summary>
/// Das Cache-Stammverzeichnis muss auf einem lokalen, fest eingebauten NTFS-Datenträger liegen; sonst
/// weicht der Agent auf <see cref="FallbackRoot"/> aus. SQLite-Datenbanken nie auf Netzlaufwerken.
/// </summary>
public static class CacheRootCheck
{
    /// <summary>Standardort (mit Umgebungsvariablen).</summary>
    public const string FallbackRoot = @"%ProgramData%\LorvaLin.Drive\Users";

    public static CacheRootResult Check(string? configured, ICacheRootProbe probe, bool checkWrite = true)
    {
        string raw = configured?.Trim() ?? "";
        if (raw.Length == 0)
        {
            return new CacheRootResult(raw, "", CacheRootProblem.NotConfigured, null);
        }
        string expanded = Environment.ExpandEnvironmentVariables(raw);
        CacheRootResult Result(CacheRootProblem p, string? detail = null) => new(raw, expanded, p, detail);
        if (expanded.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return Result(CacheRootProblem.Network);
        }
        string? root;
        try
        {
            if (!Path.IsPathFullyQualified(expanded)) return Result(CacheRootProblem.Invalid);
            expanded = Path.GetFullPath(expanded);
            root = Path.GetPathRoot(expanded);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Result(CacheRootProblem.Invalid, ex.Message);
        }
        if (string.IsNullOrEmpty(root)) return Result(CacheRootProblem.Invalid);
        switch (probe.DriveType(root))
        {
            case DriveType.Network: return Result(CacheRootProblem.Network);
            case DriveType.Removable or DriveType.CDRom: return Result(CacheRootProblem.Removable);
            case DriveType.NoRootDirectory or DriveType.Unknown: return Result(CacheRootProblem.DriveMissing);
        }
        if (probe.IsRemovableBus(root)) return Result(CacheRootProblem.Removable);
        string fileSystem = probe.FileSystem(root);
        if (!string.Equals(fileSystem, "NTFS", StringComparison.OrdinalIgnoreCase))
        {
            return Result(CacheRootProblem.NotNtfs, fileSystem);
        }
        // Der nächste vorhandene Ordner: Verknüpfungen dürfen nicht auf eine Freigabe führen.
        string existing = expanded;
        while (!probe.DirectoryExists(existing) && Path.GetDirectoryName(existing) is { } parent)
        {
            existing = parent;
        }
        if (probe.FinalPath(existing).StartsWith(@"\\", StringComparison.Ordinal))
        {
            return Result(CacheRootProblem.Network);
        }
        if (checkWrite && !probe.CanWrite(existing))
        {
            return Result(CacheRootProblem.NotWritable);
        }
        return Result(CacheRootProblem.None);
    }

    /// <summary>Das wirksame Stammverzeichnis: das eingestellte, wenn es taugt, sonst der Standardort.</summary>
    public static (string Root, CacheRootResult Result) Effective(string cacheRoot, ICacheRootProbe probe, bool checkWrite)
    {
        CacheRootResult result = Check(cacheRoot, probe, checkWrite);
        return (result.Ok ? result.Expanded : Environment.ExpandEnvironmentVariables(FallbackRoot), result);
    }

    /// <summary>Meldung beim Speichern der Einstellung, <c>null</c> wenn verwendbar.</summary>
    public static string? SaveError(CacheRootResult result) =>
        result.Ok ? null : $"Das Cache-Stammverzeichnis ist nicht verwendbar: {result.Reason}. Bitte einen lokalen NTFS-Datenträger wählen.";

    /// <summary>Vor jedem Öffnen einer SQLite-Datenbank: Netzwerkpfade werden abgewiesen.</summary>
    public static void EnsureLocalDatabase(string path)
    {
        string full = Path.GetFullPath(path);
        string? root = Path.GetPathRoot(full.StartsWith(@"\\?\", StringComparison.Ordinal) ? full[4..] : full);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) && !full.StartsWith(@"\\?\", StringComparison.Ordinal)
            || full.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network)
        {
            throw new IOException($"Die Datenbank {path} liegt auf einem Netzlaufwerk; SQLite-Datenbanken sind nur auf lokalen Datenträgern zulässig.");
        }
    }
}
