namespace LorvaLin.Drive.Ipc;

/// <summary>Commands the UI (and tools such as the restart helper) send to the agent.</summary>
public enum AgentCommand
{
    /// <summary>Connection test, always answered with the status.</summary>
    Ping,

    /// <summary>Request the current <see cref="AgentStatus" />.</summary>
    GetStatus,

    /// <summary>First fetch cycle after changing the settings (drives setup).</summary>
    ReloadConfiguration,

    /// <summary>Login completed in the UI — retry immediately instead of waiting.</summary>
    LoginCompleted,

    /// <summary>Stop the agent (terminates the process; the service restarts it).</summary>
    Shutdown,

    /// <summary>Replay records queued during a drive's outage (drive reconnected).</summary>
    FlushUploads,

    /// <summary>Fatal condition detected by the UI (agent vanished, broken levels) — alert.</summary>
    UiReport,

    /// <summary>Record a controlled UI exit under this session (alert only if followed by an absence).</summary>
    UiExit,

    /// <summary>Open a live alert stream: the agent pushes an update per event until the client closes.</summary>
    Subscribe,

    /// <summary>Open-changes list with resolved display names.</summary>
    GetCache,

    /// <summary>Offline cycles: targeted clearing of read-cache entries.</summary>
    ClearReadCache,

    /// <summary>
    /// Support: stored credentials removed — the next contact falls back to
    /// manual login instead of retrying the dead secret.
    /// </summary>
    ResetCredentials,

    /// <summary>Liveness probe on the admin endpoint (token-free liveness query).</summary>
    AdminPing,

    /// <summary>Admin snapshot of all drives (shared folder, control cache modes).</summary>
    AdminStatus,

    /// <summary>Re-check one drive's mapping (control user after deleting a drive).</summary>
    RefreshMappings,

    /// <summary>Object-controlled deletion: drop all mappings the server marked for removal.</summary>
    RemoveMarkedMappings,

    /// <summary>Histories a down drive still owes (server import on reconnect).</summary>
    GetStuckUploads,

    /// <summary>Admin choice on a stuck drive: discard, replay, or import on the server.</summary>
    StuckAction,

    /// <summary>Admin stop of one drive's preview (restart frees stubborn host locks).</summary>
    AdminStopPreview,

    /// <summary>
    /// Safety net the UI invokes when it cannot determine its state and has
    /// no live optout at all. Returns whether the call was authorized;
    /// the UI self-destructs only in that case — unverifiable is never an
    /// existing right.
    /// </summary>
    AdminEmergencyStop,

    /// <summary>Admin: re-import one drive's shadow + history histories (integrity error).</summary>
    AdminReimport,

    /// <summary>Admin: scan for mirrored folders without a local shadow history and import them.</summary>
    AdminImportOrphans,

    /// <summary>
    /// Admin: prepare the local drive state of one drive for the DELETION of
    /// its cloud data (cloud access already removed, CloudFolders entry still
    /// registered) — logout, shadow view, recon marks away, read cache, parked
    /// uploads, server spool. Afterwards the delete is one CfUnregisterSyncRoot
    /// plus directory cleanup.
    /// </summary>
    AdminPrepareUpdate,

    /// <summary>Edition is writable again (server fact) — admin UI shows Write access instead of Auto-logout.</summary>
    SetEditionWritable,
}
