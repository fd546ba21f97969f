/*
 * Holds a set of drive settings as an immutable record whose init-only properties start from code
 * defaults, so a copy with one value changed is made with a with-expression rather than by
 * mutation. Record equality compares Sources by reference, so two instances with equal values but
 * separate Sources maps are not equal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Win32;
using static LorvaLin.Drive.Core.Configuration.MachineSettings;

namespace LorvaLin.Drive.Core.Configuration;


/// <summary>
/// config.json の内容。値の出所（code default / ProgramData / HKCU）
/// も <see cref="Sources"/> で保持する（管理者情報タブ）。
/// </summary>
public sealed record MachineSettings
{
    /// <summary>
    /// Evaluated once, when the type is first used, as the common application data folder plus
    /// LorvaLin.Drive\Users; CacheRoot uses it as its default.
    /// </summary>
    public static readonly string DefaultCacheRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LorvaLin.Drive", "Users");

    public string CacheRoot { get; init; } = DefaultCacheRoot;
    public int CacheQuotaMB { get; init; } = 2048;
    public int ReadCacheRetentionDays { get; init; } = 14;
    public int UploadQuietSeconds { get; init; } = 3;
    public bool AllowWrite { get; init; } = true;
    public int LogRetentionDays { get; init; } = 30;
    public int LogMaxMB { get; init; } = 200;
    public string ClientId { get; init; } = "";
    public string TenantId { get; init; } = "";
    public FileDatabaseMode FileDatabaseMode { get; init; } = FileDatabaseMode.Warn;
    public string BackupRoot { get; init; } = "";
    public bool DebugLogging { get; init; } = false;
    public VersioningMode VersioningMode { get; init; } = VersioningMode.Warn;
    public ResourceProfile ResourceProfile { get; init; } = ResourceProfile.Standard;
    public LoginMethod LoginMethod { get; init; } = LoginMethod.Automatisch;
    public bool ClearReadCacheOnLogoff { get; init; } = false;
    public bool ShowTray { get; init; } = true;
    public int PendingNotifyMinutes { get; init; } = 15;

    public bool PerfCountersEnabled { get; init; } = true;
    public bool PerfUserNames { get; init; } = true;
    public int SlowOperationMs { get; init; } = 2000;

    public bool StepTimingEnabled { get; init; } = true;
    public int SlowLogMs { get; init; } = 500;

    // ---- 同期（upload/download/bandwidth） ----
    public int UploadParallelPerSession { get; init; } = 8;
    public int UploadParallelPerServer { get; init; } = 32;
    /// <summary>
    /// Sizes here are in kilobytes: the default 4096 KB is 4 MB, and the UploadChunkKB default of
    /// 10240 KB is 10 MB, so the default chunk is larger than the default threshold.
    /// </summary>
    public int SmallFileThresholdKB { get; init; } = 4096;
    public int UploadChunkKB { get; init; } = 10240;
    public int UploadLimitKBps { get; init; } = 0;
    public int DownloadLimitKBps { get; init; } = 0;
    public string BandwidthWindows { get; init; } = ""; // 例: "09:00-18:00@5120/20480;18:00-09:00@0/0"
    public bool EmergencyStopAllowed { get; init; } = true;
    public string QuarantineRoot { get; init; } = "";
    public string OrphanShare { get; init; } = "";

    // ---- マッピング更新（event / timer hybrid） ----
    public int MappingRefreshMinutes { get; init; } = 30;
    public bool MappingRefreshOnEvents { get; init; } = true;
    public bool MappingAutoRemove { get; init; } = true;

    // ---- cache budget ----
    public int CacheBudgetGB { get; init; } = 0;
    public int CacheBudgetPercent { get; init; } = 20;
    public int ReservePercent { get; init; } = 10;
    public int ReserveMinGB { get; init; } = 20;
    public int MaxUnsentGB { get; init; } = 0;
    /// <summary>
    /// The defaults put BrakeHighPercent (80) above BrakeLowPercent (60); nothing in this record
    /// checks that order or a 0 to 100 range.
    /// </summary>
    public int BrakeHighPercent { get; init; } = 80;
    public int BrakeLowPercent { get; init; } = 60;
    public int MassCopyMode { get; init; } = 1;
    public int MassCopyGB { get; init; } = 20;
    public int MassCopyFiles { get; init; } = 10000;
    public int MassCopyMinutes { get; init; } = 60;
    public int UnsentPlacement { get; init; } = 1;
    /// <summary>
    /// This value is in megabytes, so the default 10240 is 10 GB, while MaxUnsentGB and MassCopyGB
    /// above are in gigabytes.
    /// </summary>
    public int UnsentProfileMaxMB { get; init; } = 10240;
    public int LogoffUploadSeconds { get; init; } = 30;
    public int StreamingThresholdMB { get; init; } = 64;

    /// <summary>
    /// Each instance starts with its own empty dictionary, and because the property is read-only,
    /// entries can only be supplied through the initializer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Sources { get; init; } =
        new Dictionary<string, string>();
}
