namespace LorvaLin.Drive.Ipc;

/// <summary>
/// Snapshot of the agent for the tray, the settings app and the tools
/// (<see cref="AgentCommand.GetStatus" />, <see cref="AgentCommand.Subscribe" />).
/// Every parameter has a default, so the agent may build it positionally and the
/// clients with an object initialiser or <c>with</c>.
/// </summary>
public sealed record AgentStatus(
    AgentState State = AgentState.Starting,
    OverallState Overall = OverallState.Loading,
    int ProcessId = 0,
    IReadOnlyList<DriveStatusDto>? Drives = null,
    string Version = "",
    string? Message = null,
    string? Upn = null,
    string? ClientId = null,
    string? TenantId = null,
    DateTime StartedUtc = default,
    int PendingUploadCount = 0,
    long PendingBytes = 0,
    DateTime? OldestPendingUtc = null,
    int PendingWaitingForConnection = 0,
    int PendingWithErrors = 0,
    int ActiveTransfers = 0,
    long ReadCacheBytes = 0,
    long CacheBudgetBytes = 0,
    long UnsentBytes = 0,
    string? LogDatabase = null,
    string? BackupDirectory = null,
    LicenseDto? License = null,
    ActivityDto? Activity = null,
    PerformanceDto? Performance = null,
    IReadOnlyList<NoticeDto>? Notices = null,
    IReadOnlyList<PendingUploadDto>? Uploads = null,
    IReadOnlyList<BackupDto>? Backups = null,
    IReadOnlyList<SettingDto>? Settings = null,
    IReadOnlyList<string>? Warnings = null,
    IReadOnlyList<string>? RestartPending = null)
{
    public IReadOnlyList<DriveStatusDto> Drives { get; init; } = Drives ?? [];
    public IReadOnlyList<NoticeDto> Notices { get; init; } = Notices ?? [];
    public IReadOnlyList<PendingUploadDto> Uploads { get; init; } = Uploads ?? [];
    public IReadOnlyList<BackupDto> Backups { get; init; } = Backups ?? [];
    public IReadOnlyList<SettingDto> Settings { get; init; } = Settings ?? [];
    public IReadOnlyList<string> Warnings { get; init; } = Warnings ?? [];
}
