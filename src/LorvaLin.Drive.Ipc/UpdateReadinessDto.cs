namespace LorvaLin.Drive.Ipc;

/// <summary>
/// Antwort auf <see cref="AgentCommand.AdminPrepareUpdate" />: ob der Agent für ein Update beendet
/// werden kann und warum (nicht). Geöffnete Dateien verhindern das Beenden; ungesendete Änderungen
/// nicht, sie werden vorher hochgeladen, der Rest bleibt im Journal.
/// </summary>
public sealed record UpdateReadinessDto(bool Accepted, string Reason)
{
    public static UpdateReadinessDto Evaluate(int openHandles, int pendingUploads) =>
        openHandles > 0
            ? new(false, $"{openHandles} Datei(en) auf den Laufwerken sind noch geöffnet; bitte schließen und das Update erneut starten.")
            : new(true, pendingUploads > 0
                ? $"{pendingUploads} ungesendete Änderung(en) werden vor dem Beenden hochgeladen; was nicht fertig wird, bleibt im Journal."
                : "Keine geöffneten Dateien, keine ungesendeten Änderungen.");
}
