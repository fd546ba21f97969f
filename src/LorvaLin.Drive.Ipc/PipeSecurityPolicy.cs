using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace LorvaLin.Drive.Ipc;

/// <summary>
/// Windows security of the agent pipes: the ACLs the pipes are created with
/// and the identity of a connected client (process, session, elevation, SID).
/// </summary>
internal static class PipeSecurityPolicy
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    /// <summary>Account this process runs under.</summary>
    public static SecurityIdentifier CurrentUser()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User!;
    }

    /// <summary>User pipe: only the own account may open it (and create further instances).</summary>
    public static PipeSecurity ForUser(SecurityIdentifier user)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Admin pipe: the own account plus the administrators — a group that only an
    /// elevated token carries enabled; <see cref="ClientIsElevatedAdmin" /> checks it again per client.
    /// </summary>
    public static PipeSecurity ForAdmin(SecurityIdentifier user)
    {
        var security = ForUser(user);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    public static uint? ClientProcessId(NamedPipeServerStream server)
        => GetNamedPipeClientProcessId(server.SafePipeHandle, out var pid) ? pid : null;

    public static int? SessionOf(uint processId)
        => ProcessIdToSessionId(processId, out var session) ? (int)session : null;

    /// <summary>The client's token (impersonated) is an enabled member of the administrators: elevated.</summary>
    public static bool ClientIsElevatedAdmin(NamedPipeServerStream server)
    {
        var elevated = false;
        server.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        });
        return elevated;
    }

    public static string? ClientSid(NamedPipeServerStream server)
    {
        string? sid = null;
        server.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            sid = identity.User?.Value;
        });
        return sid;
    }
}
