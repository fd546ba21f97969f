using System.Net.Http.Headers;
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.SharePoint;

/// <summary>
/// Setzt das Zugriffstoken für den Host der Anfrage: Microsoft Graph oder die SharePoint-Website
/// (Ressource https://&lt;host&gt;).
/// </summary>
public sealed class AuthenticationHandler(ITokenProvider tokens) : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken ct)
    {
        string resource = "https://" + request.RequestUri!.Host;
        string token = await tokens.GetAccessTokenAsync(resource, ct).ConfigureAwait(false);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await base.SendAsync(request, ct).ConfigureAwait(false);
    }
}
