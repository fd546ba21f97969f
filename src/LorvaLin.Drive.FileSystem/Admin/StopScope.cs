namespace LorvaLin.Drive.FileSystem.Admin;

/// <summary>Welche Uploads gestoppt werden sollen: eine Auswahl, ein Drive, die Id eines Drives oder alle.
/// <see cref="OnlyStuck"/> ist standardmäßig gesetzt.</summary>
public sealed record StopScope
{
    /// <summary>Genau diese Einträge (ihre <c>Id</c>).</summary>
    public IReadOnlyCollection<string>? Ids { get; init; }
    public string? DriveLetter { get; init; }
    public string? DriveId { get; init; }
    public bool All { get; init; }
    public bool OnlyStuck { get; init; } = true;

    /// <summary>Ob ein Eintrag zu diesem Umfang gehört – die Auswahl geht vor dem Laufwerksbuchstaben, dieser vor der
    /// Drive-Id, sonst entscheidet <see cref="All"/>.</summary>
    public bool Matches(StuckUpload u)
    {
        // Ordinal, so case matters; an empty selection matches nothing instead of falling back to
        // All.
        if (Ids != null) return Ids.Contains(u.Id, StringComparer.Ordinal);
        // Both sides lose trailing colons, so "E" matches "E:", case-insensitively.
        if (DriveLetter != null) return string.Equals(u.DriveLetter.TrimEnd(':'), DriveLetter.TrimEnd(':'), StringComparison.OrdinalIgnoreCase);
        if (DriveId    != null) return string.Equals(u.DriveId, DriveId, StringComparison.OrdinalIgnoreCase);
        // A default scope matches nothing.
        return All;
    }
}
