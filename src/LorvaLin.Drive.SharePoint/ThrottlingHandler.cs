using LorvaLin.Drive.Core.Telemetry;

namespace LorvaLin.Drive.SharePoint;

/// <summary>
/// Begrenzt die gleichzeitigen Anfragen auf eine feste Zahl von Plätzen und wiederholt gedrosselte
/// Antworten (429/503) nach der Wartezeit aus Retry-After (ohne Angabe mit wachsender Pause).
/// Jede Drosselung wird mit ihrer Wartezeit gemeldet.
/// </summary>
public sealed class ThrottlingHandler : DelegatingHandler
{
    /// <summary>Höchstzahl der Wiederholungen einer gedrosselten Anfrage.</summary>
    internal const int MaxRetries = 4;

    private readonly SemaphoreSlim _slots;
    private readonly Action<TimeSpan?>? _onThrottle;

    public ThrottlingHandler(int maxConcurrentRequests, Action<TimeSpan?>? onThrottle)
    {
        _slots = new SemaphoreSlim(Math.Max(1, maxConcurrentRequests));
        _onThrottle = onThrottle;
    }

    /// <summary>Wartezeit aus dem Retry-After-Kopf (Sekunden oder Zeitpunkt); null ohne Angabe.</summary>
    public static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        if (response.Headers.RetryAfter is not { } header)
        {
            return null;
        }
        TimeSpan? wait = header.Delta ?? header.Date - DateTimeOffset.UtcNow;
        return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            HttpResponseMessage response;
            await Steps.WaitAsync(_slots, ct).ConfigureAwait(false);
            try
            {
                response = await base.SendAsync(request, ct).ConfigureAwait(false);
            }
            finally
            {
                _slots.Release();
            }
            if ((int)response.StatusCode is not (429 or 503) || attempt >= MaxRetries)
            {
                return response;
            }
            TimeSpan? retryAfter = RetryAfter(response);
            _onThrottle?.Invoke(retryAfter);
            response.Dispose();
            await Task.Delay(retryAfter ?? TimeSpan.FromSeconds(2 << attempt), ct).ConfigureAwait(false);
        }
    }

}
