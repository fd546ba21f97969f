namespace LorvaLin.Drive.Ipc;

public sealed record DriveStatusDto
{
    public required string Letter { get; init; }
    public required string DisplayName { get; init; }
    public required string Url { get; init; }
    public required string State { get; init; }
    public required string Message { get; init; }
    public string? WebUrl { get; init; }
    public bool? VersioningEnabled { get; init; }
    public DateTime? LastSyncUtc { get; init; }
    public int ItemCount { get; init; }

    public string Source { get; init; } = "";
    public string Kind { get; init; } = "Zuordnung";
    public string? Hint { get; init; }
    public string AccessMode { get; init; } = "NurLesen";
    public IReadOnlyList<string> Folders { get; init; } = [];
    public IReadOnlyList<string> MarkedForRemoval { get; init; } = [];
    public IReadOnlyList<TeamEntryDto> Teams { get; init; } = [];
    // Ob der Treiber im Explorer gemountet ist - false heißt: registriert, nicht verbunden.
    public bool IsMounted { get; init; }
    // Offene Cloud-Uploads nach einem Netzausfall.
    public int PendingUploads { get; init; }
    // Kurze Zeile "auf welchem Wissen dies beruht" - leer, wenn die Edition keins erlaubt.
    public string? EditionNote { get; init; }
    // Anzeige-Zustand fehlerhaft - die UI faerbt die Zeile rot.
    public bool IsError { get; init; }
}

public sealed record ActivityDto
{
    public IReadOnlyList<TransferDto> Transfers { get; init; } = [];
    public IReadOnlyList<OperationDto> Recent { get; init; } = [];
    public long UploadedBytes5Min { get; init; }
    public long DownloadedBytes5Min { get; init; }
    public int UploadedFiles5Min { get; init; }
    public int DownloadedFiles5Min { get; init; }
    public IReadOnlyList<BacklogDto> Backlog { get; init; } = [];
}
