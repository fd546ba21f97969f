/*
 * Acquires Microsoft Entra ID access tokens through MSAL, using the Windows broker (WAM), the
 * system browser, or WAM with the browser as fallback, depending on the effective login method.
 * The constructor builds up to two public client apps, and EnsureCacheAsync must run before any
 * token work so that both are registered on one persisted per-tenant cache file. Silent requests
 * go through SilentAsync, which maps MSAL failures to RemoteException kinds. Interactive sign-in
 * tries WAM first; on a broker error, when a browser app exists, it sets a shared flag so that
 * this call and all later calls use the browser. Successful logins write the method used to a
 * marker file, which SwitchedFromWam compares with the effective method, and a force-refresh set
 * lets callers demand a fresh token on the next request.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;

namespace LorvaLin.Drive.SharePoint;

/// <summary>
/// Anmeldung bei Microsoft Entra ID über die Windows-Anmeldung (WAM) oder den Systembrowser.
/// </summary>
public sealed class MsalTokenProvider : ITokenProvider
{
    /// <summary>Ressource für Microsoft Graph.</summary>
    public const string GraphResource = "https://graph.microsoft.com";

    /// <summary>Weiterleitungsadresse für die Anmeldung im Systembrowser.</summary>
    public const string BrowserRedirectUri = "http://localhost";

    /// <summary>Umgebungsvariable, die bei Wert „1“ einen WAM-Fehler simuliert.</summary>
    public const string TestBrokerErrorVariable = "LORVALIN_TEST_BROKER_ERROR";

    /// <summary>Anmeldemethode, die wirksam ist.</summary>
    public LoginMethod EffectiveMethod { get; }
    /// <summary>Anmeldemethode, mit der zuletzt angemeldet wurde («WAM», «Browser» oder null).</summary>
    public string? RecordedMethod { get; private set; }

    /// <summary>True, wenn zuvor mit WAM angemeldet wurde, jetzt aber die Anmeldung im Systembrowser wirksam ist.</summary>
    public bool SwitchedFromWam
        => SwitchedFromWamRule(EffectiveMethod, RecordedMethod, File.Exists(CacheFile));

    /// <summary>Entscheidungsregel für <see cref="SwitchedFromWam"/>: wirksam ist der Browser, und gespeichert ist WAM oder es gibt keine gespeicherte Methode, aber einen Anmeldezustand.</summary>
    public static bool SwitchedFromWamRule(LoginMethod effective, string? recorded, bool cacheExists)
        => effective == LoginMethod.NurBrowser && (recorded == "WAM" || (recorded is null && cacheExists));

    /// <summary>Gewählte Anmeldemethode.</summary>
    public LoginMethod Method { get; }

    /// <summary>
    /// Built only when the effective method is not browser-only; the browser app below is built
    /// only when it is not WAM-only.
    /// </summary>
    private readonly IPublicClientApplication? _broker;
    private readonly IPublicClientApplication? _browser;
    /// <summary>
    /// Checked once without the semaphore as a fast path and again inside it, so the cache helper
    /// registers the apps only once.
    /// </summary>
    private bool _cacheRegistered;
    private readonly SemaphoreSlim _cacheInit = new(1, 1);
    /// <summary>
    /// Volatile because interactive sign-in sets it and later token calls may read it on other
    /// threads; once true, UsesBrowser stays true until ResetCredentialsAsync clears it.
    /// </summary>
    private volatile bool _brokerFailed;

    public MsalTokenProvider(string clientId, string tenantId,
        Func<System.IntPtr>? parentWindow = null, LoginMethod method = LoginMethod.Automatisch,
        bool? sharedHost = null)
    {
        TenantKey = tenantId;
        ClientKey = clientId;
        Method = method;
        // When sharedHost is given, the two-argument rule decides; otherwise the single-argument
        // overload is used.
        EffectiveMethod = sharedHost is { } sh ? LoginMethodRules.Effective(method, sh) : LoginMethodRules.Effective(method);
        // With no parent-window callback, WAM is given a zero handle.
        if (EffectiveMethod != LoginMethod.NurBrowser)
            _broker = PublicClientApplicationBuilder.Create(clientId)
                .WithAuthority(AzureCloudInstance.AzurePublic, tenantId)
                .WithDefaultRedirectUri()
                .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
                {
                    Title = "LorvaLin.Drive",
                    ListOperatingSystemAccounts = false,
                    MsaPassthrough = false,
                })
                .WithParentActivityOrWindow(parentWindow ?? (() => System.IntPtr.Zero))
                .Build();
        // The loopback redirect lets the system browser hand the result back to MSAL.
        if (EffectiveMethod != LoginMethod.NurWam)
            _browser = PublicClientApplicationBuilder.Create(clientId)
                .WithAuthority(AzureCloudInstance.AzurePublic, tenantId)
                .WithRedirectUri(BrowserRedirectUri)
                .Build();
        // Read once here, so changing the variable later has no effect on this instance.
        TestBrokerError = Environment.GetEnvironmentVariable(TestBrokerErrorVariable) == "1";
        // Starts from the marker of earlier runs so that SwitchedFromWam can compare the old
        // method against the new one.
        RecordedMethod = ReadMarker();
    }

    public string TenantKey { get; }
    public string ClientKey { get; }

    /// <summary>WAM ist für die Anmeldung eingerichtet.</summary>
    public bool UsesWam => _broker is not null;

    /// <summary>Prüfschalter, der einen WAM-Fehler (unknown_broker_error) simuliert.</summary>
    public bool TestBrokerError { get; }

    /// <summary>Anmeldung im Systembrowser: ohne WAM immer, sonst nach einem WAM-Fehler.</summary>
    public bool UsesBrowser => _broker is null || _brokerFailed;

    /// <summary>Wird ausgelöst, wenn nach einem WAM-Fehler auf die Anmeldung im Systembrowser umgeschaltet wird.</summary>
    public event Action<LoginFallback>? Fallback;
    /// <summary>
    /// One cache per tenant, e.g. tenant "abc" gives "msal-abc.cache"; DeleteCacheFiles matches
    /// every file of this pattern.
    /// </summary>
    public string CacheFile => Path.Combine(UserPaths.TokenCacheDirectory, CacheFileName(TenantKey));
    public static string CacheFileName(string tenantId) => "msal-" + tenantId + ".cache";

    /// <summary>Datei mit der zuletzt verwendeten Anmeldemethode.</summary>
    public const string MethodMarkerFile = "anmeldung-methode.txt";

    /// <summary>
    /// A missing or unreadable marker yields null, which SwitchedFromWamRule treats as no recorded
    /// method.
    /// </summary>
    private static string? ReadMarker()
    {
        try
        {
            var path = Path.Combine(UserPaths.TokenCacheDirectory, MethodMarkerFile);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Schreibt die verwendete Anmeldemethode, wenn sie von der gespeicherten abweicht.</summary>
    private void Record(bool broker)
    {
        var current = broker ? "WAM" : "Browser";
        // Skips the write when nothing changed, so silent calls do not rewrite the file each time;
        // after a failed write RecordedMethod keeps its old value and the next success tries
        // again.
        if (RecordedMethod == current) return;
        try
        {
            Directory.CreateDirectory(UserPaths.TokenCacheDirectory);
            File.WriteAllText(Path.Combine(UserPaths.TokenCacheDirectory, MethodMarkerFile), current);
            RecordedMethod = current;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>UPN des zuletzt angemeldeten Kontos.</summary>
    public string? Upn { get; private set; }
    public LicenseSubject? Subject { get; private set; }

    private void Remember(IAccount? account)
    {
        // Subject is replaced only when both object id and tenant id are non-empty; otherwise the
        // previous subject stays.
        if (account?.HomeAccountId is { ObjectId.Length: >0 } id && id.TenantId is { Length: >0 } tid)
            Subject = new LicenseSubject(tid, id.ObjectId);
    }

    /// <summary>True, wenn der Fehler von WAM selbst stammt.</summary>
    public static bool IsBrokerError(MsalException ex)
        => IsBrokerErrorCode(ex.ErrorCode);

    /// <summary>True, wenn der Fehlercode auf einen Fehler von WAM selbst hinweist und nicht auf eine fehlende stille Anmeldung.</summary>
    public static bool IsBrokerErrorCode(string? code)
        => code is not null
           && code != "failed_to_acquire_token_silently_from_broker"
           && (code == "unknown_broker_error"
               || code.StartsWith("wam_", StringComparison.OrdinalIgnoreCase)
               || code.Contains("broker", StringComparison.OrdinalIgnoreCase));

    /// <summary>Holt still ein Zugriffstoken für die Ressource.</summary>
    public async Task<string> GetAccessTokenAsync(string resource, CancellationToken ct)
    {
        // Without registration the apps would not see accounts stored by earlier runs and silent
        // login would fail.
        await EnsureCacheAsync().ConfigureAwait(false);

        var scopes = resource == GraphResource ? new[] { GraphResource + "/.default" } : new[] { resource + "/.default" };
        bool force;
        // The non-short-circuit | removes both entries. After RefreshOnNextRequest, a Graph call
        // consumes Graph and "*", so a following call for another resource is not forced. If
        // another resource comes first, it consumes only "*", and the next Graph call is still
        // forced.
        using (Steps.Lock(_forceRefresh, LockHolder.Token, 0))
            force = _forceRefresh.Remove(resource) | _forceRefresh.Remove("*");
        // The null-forgiving operators rely on the app for the chosen path having been built in
        // the constructor.
        var broker = !UsesBrowser;
        return await SilentAsync(broker ? _broker! : _browser!, scopes, force, broker, ct).ConfigureAwait(false);
    }

    private async Task<string> SilentAsync(IPublicClientApplication app, string[] scopes, bool force, bool broker, CancellationToken ct)
    {
        try
        {
            // The test switch fails before MSAL is called, and only on the broker path.
            if (broker && TestBrokerError)
                throw SimulatedBrokerError();
            var accounts = await app.GetAccountsAsync().ConfigureAwait(false);
            // Only the broker falls back to the operating-system account; the browser path with an
            // empty cache ends in LoginRequired.
            var account = accounts.FirstOrDefault()
                          ?? (broker ? PublicClientApplication.OperatingSystemAccount : null);
            if (account is null)
                throw new RemoteException(RemoteErrorKind.LoginRequired, "Keine gespeicherte Anmeldung. Eine einmalige Anmeldung im Browser ist erforderlich.");
            var sw = Stopwatch.GetTimestamp();
            var result = await app.AcquireTokenSilent(scopes, account).WithForceRefresh(force).ExecuteAsync(ct).ConfigureAwait(false);
            // Telemetry is recorded only for tokens fetched from the service, timed from the
            // timestamp taken just before the call.
            if (result.AuthenticationResultMetadata?.TokenSource != TokenSource.Cache)
                Telemetry.Token(sw);
            // Keeps the previous UPN when the result carries no account.
            Upn = result.Account?.Username ?? Upn;
            Remember(result.Account);
            Record(broker);
            return result.AccessToken;
        }
        catch (MsalUiRequiredException ex)
        {
            // MsalUiRequiredException derives from MsalServiceException, so this catch must stay
            // first or the case would be reported as Auth.
            throw new RemoteException(RemoteErrorKind.LoginRequired, "Stille Anmeldung nicht möglich (" + ex.ErrorCode + "). Eine einmalige Anmeldung ist erforderlich.", innerException: ex);
        }
        catch (MsalClientException ex) when (ex.ErrorCode is "failed_to_acquire_token_silently_from_broker" or "no_account_for_login_hint")
        {
            // These two client codes mean no usable silent account; the first also contains
            // "broker", but IsBrokerErrorCode excludes it, so it always lands here.
            throw new RemoteException(RemoteErrorKind.LoginRequired, "Stille Anmeldung nicht möglich. Eine einmalige Anmeldung ist erforderlich.", innerException: ex);
        }
        catch (MsalException ex) when (IsBrokerError(ex))
        {
            // The silent path does not fall back to the browser; only interactive sign-in
            // switches. The status code is passed only for service exceptions.
            throw new RemoteException(RemoteErrorKind.Auth, "Windows-Anmeldung (WAM) fehlgeschlagen (" + ex.ErrorCode + "): " + FirstLine(ex.Message),
                (ex as MsalServiceException)?.StatusCode, ex);
        }
        catch (MsalServiceException ex)
        {
            // Other client exceptions are not caught and propagate unchanged.
            throw new RemoteException(RemoteErrorKind.Auth, "Anmeldung abgelehnt (" + ex.ErrorCode + "): " + FirstLine(ex.Message), ex.StatusCode, ex);
        }
    }

    /// <summary>Holt ein frisches Zugriffstoken und liest daraus den Anmeldenamen und die Berechtigungen (scp).</summary>
    public async Task<(string ownValue, IReadOnlyList<string> values)> InspectTokenAsync(string resource, CancellationToken ct)
    {
        // This also sets the wildcard, so a non-Graph resource here leaves the Graph entry and the
        // next Graph call is forced too.
        RefreshOnNextRequest();
        var token = await GetAccessTokenAsync(resource, ct).ConfigureAwait(false);
        // A JWT is header.payload.signature; with fewer than two parts no claims can be read.
        var parts = token.Split('.');
        if (parts.Length < 2) return (Upn, Array.Empty<string>());
        // Base64url becomes standard Base64 plus padding, e.g. length 22 gives (4 - 2) % 4 = 2 "="
        // to 24, while length 24 gets none.
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
        var root = doc.RootElement;
        string? Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // scp is space-separated; a missing claim gives an empty list.
        var scopes = (Str("scp") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Prefers upn, then preferred_username, then the last known UPN.
        return (Str("upn") ?? Str("preferred_username") ?? Upn, scopes);
    }

    /// <summary>Interaktive Anmeldung: über WAM, bei einem WAM-Fehler oder ohne WAM im Systembrowser.</summary>
    public async Task<string> SignInInteractiveAsync(nint parentWindow, CancellationToken ct)
    {
        await EnsureCacheAsync().ConfigureAwait(false);
        var scopes = new[] { GraphResource + "/.default" };

        // WAM is tried only while it is configured and has not failed before.
        if (!UsesBrowser)
        {
            try
            {
                if (TestBrokerError)
                    throw SimulatedBrokerError();
                var brokerResult = await _broker!.AcquireTokenInteractive(scopes)
                    .WithParentActivityOrWindow(parentWindow)
                    .WithPrompt(Prompt.SelectAccount)
                    .ExecuteAsync(ct).ConfigureAwait(false);
                Upn = brokerResult.Account?.Username;
                Remember(brokerResult.Account);
                Record(broker: true);
                return Upn ?? "";
            }
            catch (MsalException ex) when (_browser is not null && IsBrokerError(ex))
            {
                // Execution falls through to the browser sign-in within this same call.
                SwitchToBrowser("Interaktive Anmeldung", ex);
            }
        }
        // Uses the system browser rather than an embedded web view.
        var result = await _browser!.AcquireTokenInteractive(scopes)
            .WithUseEmbeddedWebView(false)
            .WithPrompt(Prompt.SelectAccount)
            .ExecuteAsync(ct).ConfigureAwait(false);
        // Overwritten even with null, unlike the silent path.
        Upn = result.Account?.Username;
        Remember(result.Account);
        Record(broker: false);
        return Upn ?? "";
    }

    /// <summary>Meldet alle gespeicherten Konten ab.</summary>
    public async Task SignOutAsync()
    {
        await EnsureCacheAsync().ConfigureAwait(false);
        // Each app is cleared separately, and an MSAL failure on one does not stop the other.
        foreach (var app in Apps())
        {
            try
            {
                foreach (var account in await app.GetAccountsAsync().ConfigureAwait(false))
                    await app.RemoveAsync(account).ConfigureAwait(false);
            }
            catch (MsalException) { }
        }
        // Subject and the method marker are left as they are.
        Upn = null;
    }

    /// <summary>Meldet ab, setzt den WAM-Fehlerzustand zurück und löscht die Token-Cache-Dateien.</summary>
    public async Task<IReadOnlyList<string>> ResetCredentialsAsync()
    {
        await SignOutAsync().ConfigureAwait(false);
        // After the reset, the next calls try WAM again if it is configured.
        _brokerFailed = false;
        // The cache registration stays in place; only the files on disk are removed.
        return DeleteCacheFiles();
    }

    /// <summary>Löscht die Token-Cache-Dateien; <paramref name="directory"/> ersetzt das Standardverzeichnis.</summary>
    public static IReadOnlyList<string> DeleteCacheFiles(string? directory = null)
    {
        var removed = new List<string>();
        var dir = directory ?? UserPaths.TokenCacheDirectory;
        if (!Directory.Exists(dir))
            return removed;
        // Files that cannot be deleted are skipped, so the list holds only paths actually removed.
        foreach (var file in Directory.GetFiles(dir, "msal-*.cache"))
        {
            try { File.Delete(file); removed.Add(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>
    /// Yields the broker first, then the browser, skipping any app that was not built.
    /// </summary>
    private IEnumerable<IPublicClientApplication> Apps()
    {
        if (_broker is not null) yield return _broker;
        if (_browser is not null) yield return _browser;
    }

    private void SwitchToBrowser(string context, MsalException ex)
    {
        // Set before the event fires so that handlers already see UsesBrowser as true.
        _brokerFailed = true;
        // An unparseable correlation id leaves Guid.Empty.
        Guid.TryParse(ex.CorrelationId, out var correlationId);
        Fallback?.Invoke(new LoginFallback(context, ex.ErrorCode, FirstLine(ex.Message), correlationId,
            "Umschalten auf Anmeldung im Systembrowser (Anmeldemethode Automatisch)"));
    }

    private static string FirstLine(string s)
    {
        // "a\r\nb" gives "a"; a message with no line break, or one starting with one (index 0), is
        // returned whole.
        var index = s.IndexOfAny(new[] { '\r', '\n' });
        return index <= 0 ? s : s.Substring(0, index);
    }

    /// <summary>Registriert den Token-Cache einmalig für alle Anmeldewege.</summary>
    private async Task EnsureCacheAsync()
    {
        // Fast path once registration has finished.
        if (_cacheRegistered) return;
        await Steps.WaitAsync(_cacheInit, default).ConfigureAwait(false);
        try
        {
            if (_cacheRegistered) return;
            Directory.CreateDirectory(UserPaths.TokenCacheDirectory);
            // Uses the same file name as CacheFile, so the helper writes exactly the file that
            // SwitchedFromWam checks.
            var props = new StorageCreationPropertiesBuilder(CacheFileName(TenantKey), UserPaths.TokenCacheDirectory).Build();
            var helper = await MsalCacheHelper.CreateAsync(props).ConfigureAwait(false);
            foreach (var app in Apps())
                helper.RegisterCache(app.UserTokenCache);
            _cacheRegistered = true;
        }
        finally { _cacheInit.Release(); }
    }

    /// <summary>Erzwingt beim nächsten Zugriff ein neues Zugriffstoken.</summary>
    public void RefreshOnNextRequest()
    {
        // Clears older entries and marks Graph plus the wildcard, which any resource consumes.
        using (Steps.Lock(_forceRefresh, LockHolder.Token, 0))
        {
            _forceRefresh.Clear();
            _forceRefresh.Add(GraphResource);
            _forceRefresh.Add("*");
        }
    }

    /// <summary>
    /// Case-insensitive, so resource URIs that differ only in case match.
    /// </summary>
    private readonly HashSet<string> _forceRefresh = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The code "unknown_broker_error" passes IsBrokerErrorCode, so the simulation takes the same
    /// path as a real WAM failure.
    /// </summary>
    private static MsalServiceException SimulatedBrokerError() => new("unknown_broker_error",
        "Unknown Status: Unexpected (Testschalter LORVALIN_TEST_BROKER_ERROR)");
}
