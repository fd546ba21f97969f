using System.Runtime.InteropServices;

namespace LorvaLin.Drive.Core;

/// <summary>
/// Anwendungsneustart über RegisterApplicationRestart; nicht nach Absturz, Hänger oder Reboot.
/// </summary>
public static class RestartRegistration
{
    private const int RestartNoCrash = 0x0001;
    private const int RestartNoHang = 0x0002;
    private const int RestartNoReboot = 0x0008;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string? commandLine, int flags);

    public static void Register(string? arguments = null)
    {
        try
        {
            _ = RegisterApplicationRestart(arguments, RestartNoCrash | RestartNoHang | RestartNoReboot);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Außerhalb von Windows (Test-Umgebung) ist die API nicht vorhanden.
        }
    }
}
