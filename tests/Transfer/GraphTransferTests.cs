using System.Net;
using System.Net.Http.Headers;
using ELNERIA.Transfer;

namespace LorvaLin.Drive.Tests.Transfer;

public class GraphTransferTests
{
    private static readonly Uri FileUrl = new("https://download.test/file");
    private const string SessionUrl = "https://upload.test/session/1";

    private static byte[] Data(int length) { var b = new byte[length]; new Random(7).NextBytes(b); return b; }

    private static HttpResponseMessage Partial(byte[] data, long from, string etag)
    {
        var resp = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(data[(int)from..]) };
        resp.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, data.Length - 1, data.Length);
        resp.Headers.ETag = new EntityTagHeaderValue(etag);
        return resp;
    }

    /// <summary>Delivers the first bytes, then breaks like a dropped connection.</summary>
    private sealed class BrokenStream(byte[] data, int breakAt) : MemoryStream(data, 0, breakAt)
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            Position < Length ? base.ReadAsync(buffer, ct) : throw new IOException("Verbindung getrennt");
    }

    [Fact]
    public async Task DownloadResumesWithRangeAfterBrokenStream()
    {
        var data = Data(200_000);
        var graph = new FakeGraph((req, _) => req.Headers.Range is { } r
            ? Partial(data, r.Ranges.First().From!.Value, "\"{A},1\"")
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new BrokenStream(data, 70_000)) });
        var downloader = new GraphDownloader(new HttpClient(graph));
        using var destination = new MemoryStream();

        var etag = await downloader.DownloadAsync(_ => Task.FromResult(new DownloadSource(FileUrl, "\"{A},1\"", data.Length)),
            destination, null, CancellationToken.None);

        Assert.Equal("\"{A},1\"", etag);
        Assert.Equal(data, destination.ToArray());
        Assert.Equal("bytes=70000-", graph.Requests[1].Range);
    }

    [Fact]
    public async Task DownloadRestartsWhenVersionChangedAndFailsWhenETagKeepsDiffering()
    {
        var data = Data(5_000);
        var graph = new FakeGraph((req, _) => req.Headers.Range is { } r
            ? Partial(data, r.Ranges.First().From!.Value, "\"{B},2\"")
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(data) });
        var downloader = new GraphDownloader(new HttpClient(graph), maxResumes: 2);

        // The item now reports the new version: the partial old content is dropped, the download starts over.
        var etags = new Queue<string>(["\"{A},1\"", "\"{B},2\"", "\"{B},2\""]);
        using var restarted = new MemoryStream();
        restarted.Write(new byte[1_000]);
        await downloader.DownloadAsync(_ => Task.FromResult(new DownloadSource(FileUrl, etags.Dequeue(), data.Length)),
            restarted, null, CancellationToken.None);
        Assert.Equal(data, restarted.ToArray());

        // The item keeps reporting the old version while the content has another ETag: it gives up.
        using var stale = new MemoryStream();
        stale.Write(new byte[1_000]);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => downloader.DownloadAsync(
            _ => Task.FromResult(new DownloadSource(FileUrl, "\"{A},1\"", data.Length)), stale, null, CancellationToken.None));
        Assert.Contains("ändert sich wiederholt", ex.Message);
        Assert.Equal(1_000, stale.Length);

        // The connection breaks, and by the next attempt the item has a new version: no old bytes stay in front.
        var newer = data.Select(b => (byte)~b).ToArray();
        var plain = 0;
        var changing = new GraphDownloader(new HttpClient(new FakeGraph((req, _) => req.Headers.Range is { } r
            ? Partial(newer, r.Ranges.First().From!.Value, "\"{B},2\"")
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = plain++ == 0 ? new StreamContent(new BrokenStream(data, 2_000)) : new ByteArrayContent(newer) })));
        var resolved = 0;
        using var changed = new MemoryStream();
        await changing.DownloadAsync(_ => Task.FromResult(new DownloadSource(FileUrl, resolved++ == 0 ? "\"{A},1\"" : "\"{B},2\"", data.Length)),
            changed, null, CancellationToken.None);
        Assert.Equal(newer, changed.ToArray());
    }

    [Fact]
    public async Task DownloadsGiveUpWhenTheServerKeepsEndingTooEarly()
    {
        var data = Data(5_000);
        var requests = 0;
        var graph = new FakeGraph((req, _) =>
        {
            if (++requests > 20) throw new NotSupportedException("Die Wiederholungen hören nicht auf.");
            if (req.Headers.Range is not { } r) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([]) };
            var resp = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent([]) };
            resp.Content.Headers.ContentRange = new ContentRangeHeaderValue(r.Ranges.First().From!.Value, r.Ranges.First().To!.Value, data.Length);
            return resp;
        });
        var downloader = new GraphDownloader(new HttpClient(graph), maxResumes: 2);
        var source = new DownloadSource(FileUrl, null, data.Length);

        await Assert.ThrowsAsync<IOException>(() => downloader.DownloadAsync(_ => Task.FromResult(source), new MemoryStream(), null, CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => downloader.DownloadRangeAsync(source, 0, 1_000, new MemoryStream(), CancellationToken.None));
        Assert.True(requests <= 20);
    }

    [Fact]
    public async Task SchedulerKeepsTheOrderOfAKeyWhenAWaitingTaskIsCancelled()
    {
        var scheduler = new TransferScheduler(new TransferOptions());
        var release = new TaskCompletionSource<int>();
        var first = scheduler.RunAsync("item1", 10, _ => release.Task, CancellationToken.None);
        using var cancel = new CancellationTokenSource();
        var second = scheduler.RunAsync("item1", 10, _ => Task.FromResult(2), cancel.Token);
        var third = scheduler.RunAsync("item1", 10, _ => Task.FromResult(release.Task.IsCompleted ? 3 : -1), CancellationToken.None);

        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => second);
        await Task.Delay(200);
        release.SetResult(1);

        Assert.Equal((1, 3), (await first, await third));   // the third waits for the first, still running
    }

    private sealed class Store : IResumeStore
    {
        public string? SessionUrl { get; private set; }
        public bool AbortRequested { get; set; }
        public long Confirmed { get; private set; }
        public void Save(string sessionUrl) => SessionUrl = sessionUrl;
        void IResumeStore.Confirmed(long offset) => Confirmed = offset;
    }

    private static (FakeGraph Graph, GraphUploader Uploader, TransferMetrics Metrics) Uploader(
        Func<HttpRequestMessage, byte[], HttpResponseMessage> answer)
    {
        var graph = new FakeGraph(answer);
        var metrics = new TransferMetrics();
        var options = new TransferOptions { ChunkSize = TransferOptions.ChunkUnit, SmallFileThreshold = 0 };
        var api = new HttpClient(graph) { BaseAddress = new Uri("https://graph.microsoft.com/v1.0/") };
        return (graph, new GraphUploader(api, new HttpClient(graph), options, null, metrics), metrics);
    }

    private static HttpResponseMessage CreateSession() =>
        FakeGraph.Json(HttpStatusCode.OK, $$"""{"uploadUrl":"{{SessionUrl}}"}""");

    [Fact]
    public async Task UploadSendsChunksAndResumesFromStoredSession()
    {
        var data = Data(700_000);
        var received = new byte[data.Length];
        var failSecondChunk = true;
        var (graph, uploader, metrics) = Uploader((req, body) =>
        {
            if (req.Method == HttpMethod.Post) return CreateSession();
            if (req.Method == HttpMethod.Get) return FakeGraph.Json(HttpStatusCode.OK, """{"nextExpectedRanges":["327680-699999"]}""");
            var range = req.Content!.Headers.ContentRange!;
            if (range.From > 0 && failSecondChunk) { failSecondChunk = false; return FakeGraph.Json(HttpStatusCode.InternalServerError, """{"error":{"code":"generalException"}}"""); }
            body.CopyTo(received, range.From!.Value);
            return range.To == data.Length - 1
                ? FakeGraph.Json(HttpStatusCode.Created, """{"id":"item1","name":"Bericht.docx"}""")
                : FakeGraph.Json(HttpStatusCode.Accepted, $$"""{"nextExpectedRanges":["{{range.To + 1}}-"]}""");
        });
        var finished = new List<bool>();
        uploader.ChunkFinished = (_, ok) => finished.Add(ok);
        var store = new Store();
        var target = new UploadTarget("drive1", "parent1", "Bericht.docx");

        var error = await Assert.ThrowsAsync<TransferHttpException>(() =>
            uploader.UploadAsync(target, new MemoryStream(data), data.Length, store, null, CancellationToken.None));
        Assert.Equal(500, error.StatusCode);
        Assert.Equal((SessionUrl, 327_680L), (store.SessionUrl, store.Confirmed));

        var item = await uploader.UploadAsync(target, new MemoryStream(data), data.Length, store, null, CancellationToken.None);

        Assert.Equal("item1", item.GetProperty("id").GetString());
        Assert.Equal(data, received);
        Assert.EndsWith("drives/drive1/items/parent1:/Bericht.docx:/createUploadSession", graph.Requests[0].Url);
        Assert.Equal(["bytes 0-327679/700000", "bytes 327680-655359/700000", "bytes 327680-655359/700000", "bytes 655360-699999/700000"],
            graph.Requests.Where(r => r.Method == HttpMethod.Put).Select(r => r.Range));
        Assert.Equal([true, false, true, true], finished);
        Assert.Equal((1L, 1L), (metrics.NewUploadSessions, metrics.ResumedUploads));
    }

    [Fact]
    public async Task UploadAbortDeletesSessionAndExpiredSessionStartsOver()
    {
        var data = Data(400_000);
        var (store, mode, ifMatch) = (new Store(), "abort", "");
        var (graph, uploader, metrics) = Uploader((req, _) =>
        {
            if (req.Method == HttpMethod.Post) { ifMatch = req.Headers.IfMatch.ToString(); return CreateSession(); }
            if (req.Method == HttpMethod.Delete) return new HttpResponseMessage(HttpStatusCode.NoContent);
            if (req.Method == HttpMethod.Get || mode == "expire") return new HttpResponseMessage(HttpStatusCode.NotFound);
            if (mode == "abort") store.AbortRequested = true;   // the file was deleted locally meanwhile
            return req.Content!.Headers.ContentRange!.To == data.Length - 1
                ? FakeGraph.Json(HttpStatusCode.OK, """{"id":"item1"}""")
                : FakeGraph.Json(HttpStatusCode.Accepted, """{"nextExpectedRanges":["327680-"]}""");
        });
        var target = new UploadTarget("drive1", null, "x.bin", ItemId: "item1", IfMatch: "\"{A},1\"");
        Task<System.Text.Json.JsonElement> Upload() => uploader.UploadAsync(target, new MemoryStream(data), data.Length, store, null, CancellationToken.None);

        await Assert.ThrowsAsync<UploadAbortedException>(Upload);
        Assert.Equal((HttpMethod.Delete, SessionUrl), (graph.Requests[^1].Method, graph.Requests[^1].Url));
        Assert.EndsWith("drives/drive1/items/item1/createUploadSession", graph.Requests[0].Url);
        Assert.Equal("\"{A},1\"", ifMatch);

        (store, mode) = (new Store(), "expire");
        await Assert.ThrowsAsync<UploadSessionExpiredException>(Upload);

        // The stored session is gone on the next attempt: a new one is opened and the upload starts from 0.
        mode = "ok";
        graph.Requests.Clear();
        Assert.Equal("item1", (await Upload()).GetProperty("id").GetString());
        Assert.Equal([HttpMethod.Get, HttpMethod.Post, HttpMethod.Put, HttpMethod.Put], graph.Requests.Select(r => r.Method));
        Assert.Equal((3L, 0L), (metrics.NewUploadSessions, metrics.ResumedUploads));
    }
}
