using System.Net;
using System.Text;

namespace LorvaLin.Drive.Tests.Transfer;

/// <summary>Answers like Graph from a per-test function; records each request with its body.</summary>
internal sealed class FakeGraph(Func<HttpRequestMessage, byte[], HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpMethod Method, string Url, string? Range, byte[] Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(ct);
        var range = request.Headers.Range?.ToString() ?? request.Content?.Headers.ContentRange?.ToString();
        lock (Requests) Requests.Add((request.Method, request.RequestUri!.ToString(), range, body));
        return answer(request, body);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}
