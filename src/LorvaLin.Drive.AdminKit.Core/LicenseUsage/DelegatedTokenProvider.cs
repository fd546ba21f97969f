/*
 * Obtains delegated tokens for a signed-in user, first from a per-tenant token cache on disk and,
 * if the instance allows it, through an interactive browser sign-in. On the first GetTokenAsync
 * call the persistent MSAL cache is attached to the single public client that is built in the
 * constructor. Every call then tries silent acquisition with the first cached account. When no
 * account exists or user interaction is needed, the call either opens the system browser or fails
 * with a Login error, depending on the interactive flag. Translate turns MSAL service errors into
 * LicenseUsageException values and is also used outside this class.
 */
using System.Runtime;
using System;
using System.Text.Json;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>
/// Anmeldung mit Benutzerkonto (delegiert) und festen Scopes: Microsoft Graph AuditLog.Read.All und
/// Directory.Read.All bzw. Log Analytics Data.Read. Der Token-Cache liegt je Mandant im lokalen Anwendungsdatenverzeichnis.
/// </summary>
public sealed class DelegatedTokenProvider : ITokenProvider
{
    /// <summary>
    /// These are fixed delegated scopes; Graph requests need both audit log and directory read
    /// permission.
    /// </summary>
    public static readonly string[] GraphScopes = ["https://graph.microsoft.com/AuditLog.Read.All", "https://graph.microsoft.com/Directory.Read.All"];
    public static readonly string[] LogAnalyticsScopes = ["https://api.loganalytics.io/Data.Read"];

    /// <summary>
    /// The same client instance serves every call, so accounts and tokens found by an earlier call
    /// are available to later ones.
    /// </summary>
    private readonly IPublicClientApplication _app;
    private readonly string _tenantId;
    private readonly bool _interactive;
    /// <summary>
    /// This guards the cache registration so the file cache is attached only once per instance.
    /// </summary>
    private bool _attached;

    public static string CacheDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvaLin.Drive.AdminKit");

    public DelegatedTokenProvider(string clientId, string tenantId, bool interactive)
    {
        _tenantId = tenantId;
        _interactive = interactive;
        // A localhost redirect URI is used so the interactive sign-in can run in the system
        // browser.
        _app = PublicClientApplicationBuilder.Create(clientId)
            .WithTenantId(tenantId)
            .WithRedirectUri("http://localhost")
            .Build();
    }

    public string Mode => "interaktiv (delegiert)";
    public string? Account { get; private set; }

    public async Task<string> GetTokenAsync(TokenAudience audience, CancellationToken ct)
    {
        var scopes = audience == TokenAudience.Graph ? GraphScopes : LogAnalyticsScopes;
        if (!_attached)
        {
            // MSAL-Cache je Mandant.
            Directory.CreateDirectory(CacheDirectory);
            // The tenant ID is part of the cache file name, so sign-ins for different tenants do
            // not share cached accounts.
            var props = new StorageCreationPropertiesBuilder($"msal-lizenznutzung-{_tenantId}.cache", CacheDirectory).Build();
            var helper = await MsalCacheHelper.CreateAsync(props).ConfigureAwait(false);
            helper.RegisterCache(_app.UserTokenCache);
            _attached = true;
        }

        var accounts = await _app.GetAccountsAsync().ConfigureAwait(false);
        // If several accounts are cached, only the first one returned is tried silently.
        var account = accounts.FirstOrDefault();
        try
        {
            if (account is null)
            {
                // Throwing the UI-required exception sends the no-account case into the same two
                // catch branches as an expired or insufficient cached sign-in.
                throw new MsalUiRequiredException("no_account", "Kein Konto im Cache.");
            }

            var silent = await _app.AcquireTokenSilent(scopes, account).ExecuteAsync(ct).ConfigureAwait(false);
            Account = silent.Account.Username;
            return silent.AccessToken;
        }
        catch (MsalUiRequiredException) when (_interactive)
        {
        }
        catch (MsalUiRequiredException)
        {
            // Without the interactive flag no browser may open, so a missing or stale sign-in ends
            // the call with a Login error.
            throw new LicenseUsageException(LicenseUsageErrorKind.Login,
                "Keine gültige Anmeldung im Cache. Bitte in der Oberfläche „Ermitteln“ wählen bzw. --interaktiv angeben.");
        }
        catch (MsalServiceException ex)
        {
            // Service errors during silent acquisition are translated and rethrown without falling
            // back to interactive sign-in.
            throw Translate(ex);
        }

        try
        {
            // The system browser with an account picker is used, so the user can choose a
            // different account from the cached one; the resulting username replaces Account.
            var interactive = await _app.AcquireTokenInteractive(scopes)
                .WithUseEmbeddedWebView(false)
                .WithPrompt(Prompt.SelectAccount)
                .ExecuteAsync(ct).ConfigureAwait(false);
            Account = interactive.Account.Username;
            return interactive.AccessToken;
        }
        catch (MsalServiceException ex)
        {
            throw Translate(ex);
        }
    }

    /// <summary>
    /// For example, a service message containing the word "Consent" in any casing, or either of the
    /// two listed error codes, yields MissingConsent; every other message yields Login with MSAL's
    /// error code.
    /// </summary>
    internal static LicenseUsageException Translate(MsalServiceException ex)
    {
        if (ex.Message.Contains("AADSTS65001", StringComparison.Ordinal)
            || ex.Message.Contains("AADSTS90094", StringComparison.Ordinal)
            || ex.Message.Contains("consent", StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseUsageException(LicenseUsageErrorKind.MissingConsent,
                "Der App-Registrierung des Admin-Kits fehlt die Berechtigung bzw. die Administratorzustimmung. Nötig: " +
                "Microsoft Graph AuditLog.Read.All und Directory.Read.All (delegiert) bzw. AuditLog.Read.All als Anwendungsberechtigung " +
                "(unbeaufsichtigt), jeweils mit „Administratorzustimmung erteilen“; für Log Analytics zusätzlich „Log Analytics API“, Data.Read.");
        }

        return new LicenseUsageException(LicenseUsageErrorKind.Login, $"Anmeldung fehlgeschlagen: {ex.ErrorCode}");
    }
}
