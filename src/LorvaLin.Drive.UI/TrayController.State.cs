using LorvaLin.Drive.Ipc;

namespace LorvaLin.Drive.UI;

/// <summary>
/// Zustand und Tooltip des Infobereichssymbols aus dem Status des Agenten
/// (ohne WPF, damit die Tests ihn prüfen können).
/// </summary>
internal sealed partial class TrayController
{
    private const string Product = "LorvaLin.Drive – ";

    /// <summary>Fehler vor fehlender Verbindung vor laufender Übertragung vor „synchron“.</summary>
    public static OverallState IconState(AgentStatus status)
    {
        if (status.Overall == OverallState.Error || status.State is AgentState.Error or AgentState.LoginRequired || status.PendingWithErrors > 0)
            return OverallState.Error;
        if (status.Overall == OverallState.NoConnection || status.PendingWaitingForConnection > 0)
            return OverallState.NoConnection;
        if (status.Overall == OverallState.Loading || status.PendingUploadCount > 0 || status.ActiveTransfers > 0)
            return OverallState.Loading;
        return OverallState.Synchronized;
    }

    /// <summary>Tooltip des Symbols; beginnt immer mit „LorvaLin.Drive – “.</summary>
    public static string ToolTipFor(AgentStatus status) => Product + (IconState(status) switch
    {
        OverallState.Error when status.State == AgentState.LoginRequired => "Anmeldung erforderlich",
        OverallState.Error when status.PendingWithErrors > 0 => $"{status.PendingWithErrors} Änderung(en) mit Fehler, {Pending(status)} ausstehend",
        OverallState.Error => "Fehler, Details im Statusfenster",
        OverallState.NoConnection => status.PendingUploadCount > 0 ? $"Keine Verbindung, {Pending(status)} warten" : "Keine Verbindung",
        OverallState.Loading => status.PendingUploadCount > 0 ? $"{Pending(status)} werden hochgeladen" : "Wird geladen …",
        _ => "Synchron",
    });

    private static string Pending(AgentStatus status) => $"{status.PendingUploadCount} Änderung(en) ({Bytes(status.PendingBytes)})";

    private static string Bytes(long b) => b >= 1024L * 1024 * 1024 ? $"{b / 1073741824.0:N1} GB" : b >= 1024 * 1024 ? $"{b / 1048576.0:N1} MB" : b >= 1024 ? $"{b / 1024.0:N0} KB" : $"{b:N0} B";
}
