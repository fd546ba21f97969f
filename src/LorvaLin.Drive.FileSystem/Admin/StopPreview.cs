namespace LorvaLin.Drive.FileSystem.Admin;

/// <summary>Was ein Stopp abtragen würde – die Vorschau des Bestätigungsdialogs.</summary>
/// <param name="Items">Die Einträge selbst.</param>
public sealed record StopPreview(
    int Count, long Bytes, IReadOnlyList<string> Drives, DateTime? OldestUtc, IReadOnlyDictionary<string, int> Reasons,
    IReadOnlyList<StuckUpload> Items);
