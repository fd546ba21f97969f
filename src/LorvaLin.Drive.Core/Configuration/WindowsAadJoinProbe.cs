using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LorvaLin.Drive.Core.Configuration;

/// <summary>
/// Liest Zustand und Art der Entra-Geräteregistrierung vom Windows-Host über <c>netapi32.dll</c>.
/// <c>NetGetJoinInformation</c> liefert den Domänen-Join.
/// Das Workplace-Join-Zertifikat liegt nicht hinter einer API, sondern im CurrentUser-Registry-Zweig.
/// </summary>
public sealed class WindowsAadJoinProbe : IAadJoinProbe
{
    /// <summary>Aufbau von <c>DSREG_JOIN_INFO</c>; die Zeichenketten bleiben Zeiger, der Puffer gehört der
    /// Systembibliothek und wird mit <see cref="NetFreeAadJoinInformation"/> freigegeben.</summary>
    private struct DSREG_JOIN_INFO
    {
        public int joinType;
        public nint pJoinCertificate;
        public nint pszDeviceId;
        public nint pszIdpDomain;
        public nint pszTenantId;
        public nint pszJoinUserEmail;
        public nint pszTenantDisplayName;
        public nint pszMdmEnrollmentUrl;
        public nint pszMdmTermsOfUseUrl;
        public nint pszMdmComplianceUrl;
        public nint pszUserSettingSyncUrl;
        public nint pUserInfo;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetAadJoinInformation(string? tenantId, out nint joinInfo);

    [DllImport("netapi32.dll")]
    private static extern void NetFreeAadJoinInformation(nint joinInfo);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out nint name, out int status);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    // Workplace-Join des aktuellen Benutzers: erste nicht leere TenantId unter den Zertifikatsschlüsseln im CurrentUser-Zweig.
    private static string? UserWorkplaceTenant()
    {
        try
        {
            using RegistryKey? root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\WorkplaceJoin\JoinInfo");
            foreach (string thumb in root?.GetSubKeyNames() ?? [])
            {
                using RegistryKey? join = root!.OpenSubKey(thumb);
                if (join?.GetValue("TenantId") is string t && t.Length > 0) return t;
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException) { }
        return null;
    }

    // Domänen-Join: NETSETUP_JOIN_STATUS 3 = NetSetupDomainName.
    private static bool DomainJoined()
    {
        try
        {
            if (NetGetJoinInformation(null, out nint name, out int status) != 0) return false;
            NetApiBufferFree(name);
            return status == 3;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    // Hybride Konfiguration: TenantId im CDJ\AAD-Zweig unter HKLM; das Lesen kann bei geringen Rechten werfen.
    private static bool HybridConfigured()
    {
        try
        {
            using RegistryKey? aad = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CDJ\AAD");
            return aad?.GetValue("TenantId") is not null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException) { return false; }
    }

    /// <summary>Fragt den Join-Zustand unter dem aktuellen Konto ab.</summary>
    public AadJoinState Query()
    {
        string? tenant = null;
        AadJoinType type = AadJoinType.None;
        int err = NetGetAadJoinInformation(null, out nint infoPtr);
        if (err == 0 && infoPtr != nint.Zero)
        {
            try
            {
                var info = Marshal.PtrToStructure<DSREG_JOIN_INFO>(infoPtr);
                tenant = Marshal.PtrToStringUni(info.pszTenantId);
                type = (AadJoinType)info.joinType;
            }
            finally { NetFreeAadJoinInformation(infoPtr); }
        }
        tenant ??= UserWorkplaceTenant();
        if (type == AadJoinType.None && tenant is not null) type = AadJoinType.Workplace;
        return new AadJoinState(type, tenant, DomainJoined(), HybridConfigured());
    }
}
