using System.Runtime.InteropServices;

namespace LorvaLin.Drive.Core.Configuration;

internal static class SessionCounter
{
    [DllImport("wtsapi32.dll", SetLastError = true, EntryPoint = "WTSEnumerateSessionsW")]
    private static extern bool WTSEnumerateSessions(
        nint server,
        int reserved,
        int version,
        out nint sessionInfo,
        out int count);

    [DllImport("wtsapi32.dll", SetLastError = true, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(
        nint server,
        int sessionId,
        int infoClass,
        out nint buffer,
        out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public nint WinStationName;
        public int State; // WTS_CONNECTSTATE_CLASS
    }
}
