using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.UI;

namespace LorvaLin.Drive.Tests.UI;

public class TrayControllerTests
{
    [Theory]
    [InlineData(OverallState.Synchronized, AgentState.Running, 0, 0, 0, 0, OverallState.Synchronized, "Synchron")]
    [InlineData(OverallState.Synchronized, AgentState.Running, 3, 0, 0, 1, OverallState.Loading, "3 Änderung(en) (")]
    [InlineData(OverallState.Synchronized, AgentState.Running, 5, 5, 0, 0, OverallState.NoConnection, "Keine Verbindung, 5 Änderung(en)")]
    [InlineData(OverallState.NoConnection, AgentState.Running, 0, 0, 0, 0, OverallState.NoConnection, "Keine Verbindung")]
    [InlineData(OverallState.Synchronized, AgentState.Running, 2, 1, 1, 0, OverallState.Error, "1 Änderung(en) mit Fehler, 2 Änderung(en)")]
    [InlineData(OverallState.Loading, AgentState.LoginRequired, 2, 0, 0, 0, OverallState.Error, "Anmeldung erforderlich")]
    public void IconStateAndToolTipFollowTheStatus(OverallState overall, AgentState state, int pending, int noConnection, int errors,
        int transfers, OverallState expected, string text)
    {
        var status = new AgentStatus
        {
            State = state, Overall = overall, PendingUploadCount = pending, PendingBytes = 2048,
            PendingWaitingForConnection = noConnection, PendingWithErrors = errors, ActiveTransfers = transfers,
        };

        Assert.Equal(expected, TrayController.IconState(status));
        var tip = TrayController.ToolTipFor(status);
        Assert.StartsWith("LorvaLin.Drive – " + text, tip);
        Assert.True(tip.Length < 128, tip); // the notification area shows at most 127 characters
    }
}
