/*
 * Obtains app-only access tokens for Microsoft Graph or Log Analytics by having MSAL sign in the
 * configured client with a certificate. GetTokenAsync first asks Find for a usable certificate by
 * thumbprint, searching the current user's personal store and then the machine's. It fails with a
 * Certificate error when no certificate qualifies. It then builds a confidential client for the
 * configured tenant and requests the audience's .default scope. Login failures reported by the
 * service become Login errors, and the three values passed to the constructor are the only state
 * the class keeps.
 */
using System.Runtime;
using System;
using System.Text.Json;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>
/// Unbeaufsichtigter Lauf als App-only mit Zertifikat (MSAL). Im Zertifikatsspeicher
/// werden „Eigene Zertifikate“ des Benutzers und des Computers in dieser Reihenfolge durchsucht.
/// Das Zertifikat muss in der App-Registrierung des Admin-Kits hinterlegt sein. Das Konto der
/// geplanten Aufgabe braucht Lesezugriff auf den privaten Schlüssel des Zertifikats.
/// </summary>
public sealed class CertificateTokenProvider : ITokenProvider
{
    private string _clientId;

    private string _tenantId;

    private string _thumbprint;

    public CertificateTokenProvider(string clientId, string tenantId, string thumbprint)
    {
        this._clientId = clientId;
        this._tenantId = tenantId;
        this._thumbprint = thumbprint;
    }

    public string Mode => "unbeaufsichtigt (App-only, Zertifikat)";

    public async Task<string> GetTokenAsync(TokenAudience audience, CancellationToken ct)
    {
        // Find returns null in every failing case (bad thumbprint, no match, expired, not yet
        // valid, no private key), so one message has to cover all of them.
        X509Certificate2 certificate = Find(this._thumbprint) ?? throw new LicenseUsageException(LicenseUsageErrorKind.Certificate, "Zertifikat mit dem eingestellten Fingerabdruck nicht gefunden, abgelaufen oder ohne privaten Schlüssel (gesucht in „Eigene Zertifikate“ des Benutzers und des Computers). Das Konto der geplanten Aufgabe braucht Lesezugriff auf den privaten Schlüssel.");
        try
        {
            // With client credentials, the .default scope grants whatever application permissions
            // the registration already has; any audience other than Graph is sent to Log
            // Analytics.
            string[] scopes = (audience == TokenAudience.Graph) ? new string[1] { "https://graph.microsoft.com/.default" } : new string[1] { "https://api.loganalytics.io/.default" };
            // A new confidential client is built on every call, and nothing in this class keeps it
            // between calls.
            return (await ConfidentialClientApplicationBuilder.Create(this._clientId).WithTenantId(this._tenantId).WithCertificate(certificate).Build().AcquireTokenForClient(scopes).ExecuteAsync(ct).ConfigureAwait(continueOnCapturedContext: false)).AccessToken;
        }
        catch (MsalServiceException ex)
        {
            // Only MsalServiceException is translated here; any other exception thrown while
            // building the client or acquiring the token reaches the caller unchanged.
            throw new LicenseUsageException(LicenseUsageErrorKind.Login, "Anmeldung mit Zertifikat fehlgeschlagen (" + ex.ErrorCode + "). Ist das Zertifikat in der App-Registrierung des Admin-Kits hinterlegt und die Anwendungsberechtigung AuditLog.Read.All erteilt?");
        }
    }

    private static X509Certificate2? Find(string thumbprint)
    {
        // A thumbprint that normalizes to null ends the search at once, without opening any store.
        string? text = LicenseUsageSettings.NormalizeThumbprint(thumbprint);
        if (text == null)
        {
            return null;
        }

        // The user store is searched before the machine store, and the first store that yields a
        // usable certificate wins.
        StoreLocation[] array = new StoreLocation[2]
        {
            StoreLocation.CurrentUser,
            StoreLocation.LocalMachine
        };
        foreach (StoreLocation storeLocation in array)
        {
            using X509Store store = new X509Store(StoreName.My, storeLocation);
            try
            {
                // With OpenExistingOnly a missing store throws instead of being created, and that
                // store is simply skipped.
                store.Open(OpenFlags.OpenExistingOnly);
            }
            catch (CryptographicException)
            {
                continue;
            }

            // validOnly false lets certificates through whose chain does not validate, such as
            // self-signed ones; the query then checks the private key and the validity window
            // itself, in local time, and picks the latest-expiring certificate among the matches.
            X509Certificate2? result = (from c in store.Certificates.Find(X509FindType.FindByThumbprint, text, validOnly: false).Cast<X509Certificate2>()
                                        where c.HasPrivateKey && c.NotAfter > DateTime.Now && c.NotBefore <= DateTime.Now
                                        orderby c.NotAfter descending
                                        select c).FirstOrDefault();
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }
}
