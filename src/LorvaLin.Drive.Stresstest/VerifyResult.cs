namespace LorvaLin.Drive.Stresstest;

/// <summary>Ergebnis der Gegenprobe: Zähler und Befundlisten, daraus Ampel und Exit-Code.</summary>
internal sealed class VerifyResult
{
    public bool Skipped { get; set; }
    public bool QueueTimeout { get; set; }
    public TimeSpan QueueWaited { get; set; }
    public int RemoteCount { get; set; }
    public int Ok { get; set; }
    public int PropertiesOnly { get; set; }

    public List<string> Missing { get; } = new();
    public List<string> Different { get; } = new();
    public List<string> NotDeleted { get; } = new();
    public List<string> UndeterminedMismatch { get; } = new();
    public List<string> RejectedAccepted { get; } = new();
    public List<string> ExpectedConflictCopies { get; } = new();
    public List<string> UnexpectedConflictCopies { get; } = new();
    public List<string> UnexpectedOther { get; } = new();
    public List<string> Backups { get; } = new();

    /// <summary>ROT bei Verlust oder falschem Inhalt, GELB bei Auffälligkeiten ohne Datenverlust, sonst GRÜN.</summary>
    public string Ampel(RunContext run)
    {
        if (Missing.Count + Different.Count + NotDeleted.Count + UndeterminedMismatch.Count
            + UnexpectedConflictCopies.Count + run.LocalMismatches.Count > 0)
            return "ROT";
        if (ExpectedConflictCopies.Count + UnexpectedOther.Count + run.OfficeHangs.Count + run.UnexpectedErrors.Count > 0)
            return "GELB";
        return "GRÜN";
    }

    /// <summary>Exit-Code: 0 grün, 1 gelb, 3 rot.</summary>
    public int ExitCode(RunContext run) => Ampel(run) switch { "GRÜN" => 0, "GELB" => 1, _ => 3 };
}
