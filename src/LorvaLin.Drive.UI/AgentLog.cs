using System;
using System.Threading.Tasks;
using LorvaLin.Drive.Ipc;
namespace LorvaLin.Drive.UI;
/// <summary>
/// Meldet UI-seitige Betriebsereignisse an den Agenten zurück, damit sie in
/// dessen Protokollierung landen.
/// </summary>
internal static class AgentLog
{
    public static void Report(string severity, string operation, string message)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await PipeClient.SendAsync(new AgentRequest(AgentCommand.UiReport)
                {
                    Text = $"{severity}|{operation}|{message}",
                }, TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
                // Agent nicht erreichbar: der Meldeversuch wird verworfen.
            }
        });
    }
}
