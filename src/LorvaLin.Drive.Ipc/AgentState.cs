namespace LorvaLin.Drive.Ipc;

/// <summary>
/// Three-state overall status — deliberately coarse for people: the detailed
/// shared-folder/server mapping happens on support side from diagnostics,
/// never in the tray.
/// </summary>
public enum OverallState
{
    /// <summary>Sync points of the machine have cloud roll-back markers.</summary>
    Synchronized,

    /// <summary>Sync attempt in progress.</summary>
    Loading,

    /// <summary>Machine/network offline (shutdown, no WLAN) — in the tray
    /// "keine Verbindung", deliberately not shown as an error.</summary>
    NoConnection,

    /// <summary>Login problems or real sync errors.</summary>
    Error,
}

/// <summary>Processing state of the agent as reported to the UI.</summary>
public enum AgentState
{
    /// <summary>
    /// Add new members at the end; reordering renumbers them wherever these values travel over the
    /// pipe as numbers.
    /// </summary>
    Starting,
    Running,
    LoginRequired,
    Error,
    Stopping,
}
