using System.Net;
using System.Net.Http.Headers;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>Gemeinsames der HTTP-Quellen: Client, Bearer-Token und Wiederholung bei Drosselung (429/503).</summary>
public abstract class HttpUsageSourceBase
{
    private const int MaxRetries = 5;
    private readonly HttpMessageHandler? _handler;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    protected HttpUsageSourceBase(HttpMessageHandler? handler, Func<TimeSpan, CancellationToken, Task>? delay)
    {
        _handler = handler;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Neuer Client; ein übergebener Handler bleibt beim Entsorgen erhalten.</summary>
    protected HttpClient Client() => _handler is null
        ? new HttpClient { Timeout = TimeSpan.FromMinutes(5) }
        : new HttpClient(_handler, disposeHandler: false) { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>Sendet mit Token; bei 429/503 mit Wartezeit (Retry-After) erneut, zuletzt <see cref="LicenseUsageErrorKind.Throttled" />.</summary>
    protected async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpClient http, Func<HttpRequestMessage> create, string token, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            using var request = create();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
            {
                if (attempt >= MaxRetries)
                {
                    throw new LicenseUsageException(LicenseUsageErrorKind.Throttled, LicenseUsageMessages.Throttled);
                }
                await _delay(response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2 << attempt), ct).ConfigureAwait(false);
                continue;
            }
            return (response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
    }

    /// <summary>Client-ID als GUID in Standardschreibweise; sie steht in Abfragen und ist deshalb nur als GUID zulässig.</summary>
    public static string AppGuid(string appId) => LicenseUsageSettings.IsGuid(appId)
        ? Guid.Parse(appId.Trim()).ToString("D")
        : throw new LicenseUsageException(LicenseUsageErrorKind.Configuration, "Die Client-ID von LorvaLin.Drive ist keine GUID.");
}
