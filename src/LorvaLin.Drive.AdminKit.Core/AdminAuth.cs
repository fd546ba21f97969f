using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Anmeldung des Administrators an der App-Registrierung von LorvaLin.Drive (öffentlicher Client,
/// Browser). Der verschlüsselte Token-Cache ist derselbe wie der des Stresstests.
/// </summary>
public sealed class AdminAuth
{
    private readonly IPublicClientApplication _app;
    private readonly string _tenantId;
    private bool _attached;

    /// <summary>Ordner des Token-Caches, geteilt mit dem Stresstest.</summary>
    public static string CacheDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvaLin.Drive.Stresstest");

    public AdminAuth(string clientId, string tenantId)
    {
        _tenantId = tenantId;
        _app = PublicClientApplicationBuilder.Create(clientId)
            .WithTenantId(tenantId)
            .WithRedirectUri("http://localhost")
            .Build();
    }

    /// <summary>Darf im Browser angemeldet werden, wenn der Cache nicht reicht?</summary>
    public bool Interactive { get; init; }

    /// <summary>Angemeldetes Konto nach dem ersten Token.</summary>
    public string? Account { get; private set; }

    /// <summary>Token für die Zielgruppe <paramref name="resource" /> (z. B. https://graph.microsoft.com).</summary>
    public async Task<AuthenticationResult> TokenAsync(string resource, CancellationToken ct = default)
    {
        if (!_attached)
        {
            Directory.CreateDirectory(CacheDirectory);
            var properties = new StorageCreationPropertiesBuilder("msal-" + _tenantId + ".cache", CacheDirectory).Build();
            (await MsalCacheHelper.CreateAsync(properties).ConfigureAwait(false)).RegisterCache(_app.UserTokenCache);
            _attached = true;
        }

        string[] scopes = [resource.TrimEnd('/') + "/.default"];
        var account = (await _app.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault();
        AuthenticationResult result;
        try
        {
            result = await _app.AcquireTokenSilent(scopes, account).ExecuteAsync(ct).ConfigureAwait(false);
        }
        catch (MsalUiRequiredException)
        {
            if (!Interactive)
            {
                throw new LoginRequiredException("Keine gültige Anmeldung im Token-Cache. Zuerst anmelden („ctd-admin anmelden“ bzw. Kachel „Anmeldung“).");
            }
            result = await _app.AcquireTokenInteractive(scopes)
                .WithUseEmbeddedWebView(false)
                .ExecuteAsync(ct).ConfigureAwait(false);
        }
        Account = result.Account?.Username;
        return result;
    }

    /// <summary>Löscht die Cache-Dateien und gibt ihre Anzahl zurück.</summary>
    public static int SignOut()
    {
        if (!Directory.Exists(CacheDirectory)) { return 0; }
        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(CacheDirectory, "msal-*.cache*"))
        {
            File.Delete(file);
            removed++;
        }
        return removed;
    }
}
