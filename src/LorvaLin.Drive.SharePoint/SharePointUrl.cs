using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.SharePoint;

/// <summary>
/// Zerlegte SharePoint-Browseradresse: Host und Pfad des Ziels (unmaskiert, ohne abschließendes „/“).
/// Ansichtsseiten wie „…/Forms/AllItems.aspx?id=/sites/x/Dokumente/Ordner“ zeigen auf den Ordner aus „id“,
/// ohne „id“ auf die Bibliothek vor „/Forms/“.
/// </summary>
public sealed record SharePointUrl(string Host, string FullPath)
{
    /// <summary>
    /// Mögliche Websitepfade des Ziels, der kürzeste zuerst; „“ steht für die Stammwebsite.
    /// Unter /sites/ und /teams/ beginnt die Reihe bei der Websitesammlung.
    /// </summary>
    public IEnumerable<string> SitePathCandidates
    {
        get
        {
            string[] segments = FullPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            int minimum = segments.Length >= 2 && (segments[0].Equals("sites", StringComparison.OrdinalIgnoreCase)
                          || segments[0].Equals("teams", StringComparison.OrdinalIgnoreCase))
                ? 2
                : 0;
            for (int depth = minimum; depth <= segments.Length; depth++)
            {
                yield return depth == 0 ? "" : "/" + string.Join('/', segments.Take(depth));
            }
        }
    }

    public static SharePointUrl Parse(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
        {
            throw new RemoteException(RemoteErrorKind.NotFound, $"„{url}“ ist keine gültige SharePoint-Adresse.");
        }
        string path = Uri.UnescapeDataString(uri.AbsolutePath);
        string? id = System.Web.HttpUtility.ParseQueryString(uri.Query)["id"];
        int forms = path.IndexOf("/Forms/", StringComparison.OrdinalIgnoreCase);
        if (id is not null && id.StartsWith('/'))
        {
            path = id;
        }
        else if (forms >= 0)
        {
            path = path[..forms];
        }
        return new SharePointUrl(uri.Host, path.TrimEnd('/'));
    }
}
