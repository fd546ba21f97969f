using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace LorvaLin.Drive.Stresstest;

/// <summary>Verschlüsselter Token-Cache der Anmeldung im lokalen Anwendungsdatenordner des Benutzers.</summary>
internal static class ToolTokenCache
{

    /// <summary>Ordner des Token-Caches im lokalen Anwendungsdatenordner.</summary>
    public static string Directory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorvaLin.Drive.Stresstest");


    /// <summary>Dateiname des Caches für einen Mandanten.</summary>
    public static string FileName(string tenantId) => "msal-" + tenantId + ".cache";


    /// <summary>Vollständiger Pfad der Cache-Datei eines Mandanten.</summary>
    public static string PathFor(string tenantId) => Path.Combine(Directory, FileName(tenantId));
    /// <summary>Hängt den verschlüsselten Token-Cache an die Anwendung an.</summary>
    public static async Task AttachAsync(IPublicClientApplication app, string tenantId)
    {
        // This is a no-op if the folder already exists. The cache helper needs it to be present.
        System.IO.Directory.CreateDirectory(Directory);
        // There is one file per tenant, so logins to different tenants do not overwrite each
        // other.
        var properties = new StorageCreationPropertiesBuilder(FileName(tenantId), Directory).Build();
        var helper = await MsalCacheHelper.CreateAsync(properties, null).ConfigureAwait(false);
        helper.RegisterCache(app.UserTokenCache);
    }


    /// <summary>Löscht die Cache-Dateien und gibt ihre Anzahl zurück.</summary>
    public static int Clear()
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return 0;
        }
        var removed = 0;
        // The trailing wildcard also catches files that extend a cache file's name, such as its
        // lock file. These are included in the returned count.
        foreach (var cacheFile in System.IO.Directory.EnumerateFiles(Directory, "msal-*.cache*"))
        {
            System.IO.File.Delete(cacheFile);
            removed++;
        }
        return removed;
    }
}

/// <summary>Wird ausgelöst, wenn keine gültige Anmeldung vorliegt.</summary>
internal sealed class LoginRequiredException(string message) : Exception(message)
{
    /// <summary>Exit-Code der Werkzeuge, wenn die Anmeldung fehlt.</summary>
    public const int ExitCode = 4;
}
