using System.Diagnostics;
using LorvaLin.Drive.Core.Telemetry;

namespace LorvaLin.Drive.SharePoint;

/// <summary>
/// <para>Misst jeden HTTP-Versand <i>nicht-invasiv</i> und meldet ein
/// <see cref="RequestKind"/>-typisiertes <see cref="Telemetry.Request"/> ohne
/// PII - es geht um Zeit, Statuscode und Drosselung, nie um
/// Caller-/Tenant-Kennungen. Bei 429/503 wird zusätzlich die
/// Retry-After-Dauer gemeldet.</para>
/// <para>Die Zeit des Versands wird zusätzlich als <c>Step</c> erfasst
/// (Microsoft Graph · SharePoint REST · sonstiges).</para>
/// </summary>
public sealed class MetricsHandler : DelegatingHandler {
    /// <summary>
    ///     Ordnet die Anfrageart dem zugehörigen Versand-<c>Step</c> zu.
    /// </summary>
    private static Step StepOf(RequestKind kind) =>
        kind switch {
            RequestKind.Graph => Step.HttpGraph,
            RequestKind.Rest => Step.HttpRest,
            _ => Step.HttpContent,
        };

    /// <summary>
    ///     Graph anhand des Hosts; SharePoint-REST per Pfad-Substring-Prüfung ('/_api/'),
    ///     nicht per starts-with-Vergleich. Alles andere ist sonstiges.
    /// </summary>
    public static RequestKind Classify(Uri uri) {
        if (uri == null) {
            return RequestKind.Content;
        }

        if (uri.Host.Equals("graph.microsoft.com", StringComparison.OrdinalIgnoreCase)) {
            return RequestKind.Graph;
        }

        if (uri.AbsolutePath.Contains("/_api/", StringComparison.OrdinalIgnoreCase)) {
            return RequestKind.Rest;
        }

        return RequestKind.Content;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken ct) {
        var type = Classify(request.RequestUri);
        var start = Stopwatch.GetTimestamp();
        var step = Steps.Start();
        try {
            var response =
                await base.SendAsync(request, ct).ConfigureAwait(false);
            Steps.End(StepOf(type), ref step);
            var status = (int)response.StatusCode;
            TimeSpan? retryAfter =
                status == 429 || status == 503
                    ? ThrottlingHandler.RetryAfter(response)
                    : null;
            Telemetry.Request(type, start, status, retryAfter);
            return response;
        } catch (HttpRequestException) {
            Telemetry.Request(type, start, null, null);
            Steps.End(StepOf(type), ref step);
            throw;
        }
    }
}
