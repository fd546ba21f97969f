namespace LorvaLin.Drive.Core.Configuration;

/// <summary>Effective, already validated agent configuration.</summary>
public sealed record AgentConfiguration(
    MachineSettings Machine,
    IReadOnlyList<DriveMapping> Drives,
    TeamsSettings Teams,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// These defaults keep the settings non-null when a caller sets only the positional members.
    /// </summary>
    public OneDriveSettings OneDrive { get; init; } = new();

    public SiteSearchSettings SiteSearch { get; init; } = new();

    /// <summary>Zusätzliche Listendateien aus SharePoint-Listen (LorvaLin-Lens IncludeLists).</summary>
    public IReadOnlyList<ListSourceSettings> Lists { get; init; } = [];
}
