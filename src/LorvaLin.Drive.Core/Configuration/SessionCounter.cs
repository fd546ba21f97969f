/*
 * Counts the active sessions on the local server that have a signed-in user, by calling wtsapi32
 * through P/Invoke. Count enumerates the sessions and reads each entry from the unmanaged array
 * the API returns. For each active one it queries the user name, and it frees the session array in
 * a finally block.
 */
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

    /// <summary>
    /// The field layout mirrors the native struct, so SizeOf gives the stride used to step through
    /// the returned array. WinStationName stays a raw pointer because it is never read.
    /// </summary>
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public nint WinStationName;
        public int State; // WTS_CONNECTSTATE_CLASS
    }

    private const int WTSActive = 0;
    private const int WTSUserName = 5;

    /// <summary>Aktive Sitzungen mit angemeldetem Benutzer; 1 (die eigene), wenn die Aufzählung scheitert.</summary>
    public static int Count()
    {
        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out nint sessions, out int count))
        {
            return 1;
        }
        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            int active = 0;
            for (int i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(sessions + i * size);
                // A session is skipped if it is not active or if its user-name query fails. Only a
                // successful query produces a name buffer that must be freed afterwards.
                if (info.State != WTSActive
                    || !WTSQuerySessionInformation(nint.Zero, info.SessionId, WTSUserName, out nint name, out _))
                {
                    continue;
                }
                // An active session whose user name is empty is not counted. For example, with one
                // active session that has a user, one disconnected session and one active session
                // with an empty name, the result is 1.
                if (!string.IsNullOrEmpty(Marshal.PtrToStringUni(name)))
                {
                    active++;
                }
                WTSFreeMemory(name);
            }
            return active;
        }
        finally
        {
            WTSFreeMemory(sessions);
        }
    }
}
