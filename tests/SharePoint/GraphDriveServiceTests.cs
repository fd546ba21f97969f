using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ELNERIA.Transfer;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.SharePoint;
using LorvaLin.Drive.Tests.Transfer;

namespace LorvaLin.Drive.Tests.SharePoint;

public class GraphDriveServiceTests
{
    private const string Sp = "https://contoso.sharepoint.com";

    /// <summary>Graph/SharePoint stand-in: the route is "METHOD url" (unescaped, Graph URLs relative to v1.0); null answers 404.</summary>
    private static (GraphDriveService Service, FakeGraph Graph) Service(
        Func<string, HttpRequestMessage, string, HttpResponseMessage?> route, TransferOptions? options = null)
    {
        var graph = new FakeGraph((req, body) => route(
            req.Method + " " + Uri.UnescapeDataString(req.RequestUri!.AbsoluteUri).Replace("https://graph.microsoft.com/v1.0/", ""),
            req, Encoding.UTF8.GetString(body)) ?? Json("""{"error":{"code":"itemNotFound","message":"fehlt"}}""", HttpStatusCode.NotFound));
        return (new GraphDriveService(graph, options), graph);
    }

    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) => FakeGraph.Json(status, json);

    [Fact]
    public async Task ResolvesLibraryAndFolderUrlsThroughSiteCandidates()
    {
        var (service, _) = Service((route, _, _) => route switch
        {
            "GET sites/contoso.sharepoint.com:/sites/Team?$select=id,webUrl" => Json($$"""{"id":"s1","webUrl":"{{Sp}}/sites/Team"}"""),
            "GET sites/contoso.sharepoint.com:/sites/Team/Projekt?$select=id,webUrl" => Json($$"""{"id":"s2","webUrl":"{{Sp}}/sites/Team/Projekt"}"""),
            "GET sites/s1/drives?$select=id,name,webUrl,driveType" => Json($$"""{"value":[{"id":"d1","name":"Dokumente","webUrl":"{{Sp}}/sites/Team/Freigegebene%20Dokumente"}]}"""),
            "GET sites/s2/drives?$select=id,name,webUrl,driveType" => Json($$"""{"value":[{"id":"d2","name":"Akten","webUrl":"{{Sp}}/sites/Team/Projekt/Akten"}]}"""),
            "GET drives/d1/root:/Ordner A?$select=id,webUrl,folder" => Json("""{"id":"f1","webUrl":"w1","folder":{}}"""),
            "GET drives/d2/root?$select=id,webUrl,folder" => Json("""{"id":"r2","webUrl":"w2","folder":{}}"""),
            "GET drives/d1/list?$select=id" => Json("""{"id":"l1"}"""),
            _ => null,
        });

        var folder = await service.ResolveAsync(
            $"{Sp}/sites/Team/Freigegebene%20Dokumente/Forms/AllItems.aspx?id=%2Fsites%2FTeam%2FFreigegebene%20Dokumente%2FOrdner%20A&viewid=1",
            CancellationToken.None);
        Assert.Equal(("d1", "f1", $"{Sp}/sites/Team", "l1", "Dokumente"),
            (folder.DriveId, folder.RootItemId, folder.SiteUrl, folder.ListId, folder.DriveName));

        // a library of a subsite: the site collection has no matching library, the next candidate has; no list access
        var library = await service.ResolveAsync($"{Sp}/sites/Team/Projekt/Akten/Forms/AllItems.aspx", CancellationToken.None);
        Assert.Equal(("d2", "r2", null), (library.DriveId, library.RootItemId, library.ListId));

        var missing = await Assert.ThrowsAsync<RemoteException>(() => service.ResolveAsync($"{Sp}/sites/Weg/Dokumente", CancellationToken.None));
        Assert.Equal(RemoteErrorKind.NotFound, missing.Kind);
    }

    [Fact]
    public async Task ListsChildrenFollowsDeltaAndReportsLostSyncState()
    {
        const string Item = """{"id":"a","name":"a.txt","size":5,"parentReference":{"id":"root"},"eTag":"e1","file":{"hashes":{"quickXorHash":"qx"}}}""";
        var (service, _) = Service((route, _, _) => route switch
        {
            "GET drives/d/items/root/children?$select=id,name,size,folder,eTag,cTag,createdDateTime,lastModifiedDateTime&$top=1000"
                => Json($$"""{"value":[{{Item}}],"@odata.nextLink":"https://graph.microsoft.com/v1.0/drives/d/children2"}"""),
            "GET drives/d/children2" => Json("""{"value":[{"id":"b","name":"Ordner","folder":{"childCount":0}}]}"""),
            var r when r.StartsWith("GET drives/d/root/delta?$select=id,name") => Json($$"""{"value":[{{Item}}],"@odata.nextLink":"https://graph.microsoft.com/v1.0/delta2"}"""),
            "GET delta2" => Json("""{"value":[{"id":"b","deleted":{}}],"@odata.deltaLink":"https://graph.microsoft.com/v1.0/delta3"}"""),
            "GET delta3" => Json("""{"error":{"code":"resyncRequired","message":"alt"}}""", HttpStatusCode.Gone),
            _ => null,
        });

        var pages = new List<int>();
        var children = await service.ListChildrenAsync("d", "root", p => pages.Add(p.Count), CancellationToken.None);
        Assert.Equal([1, 1], pages);
        Assert.Equal((false, 5L, "qx", "root"), (children[0].IsFolder, children[0].Size, children[0].QuickXorHash, children[0].ParentId));
        Assert.True(children[1].IsFolder);

        var delta = await service.GetDeltaAsync("d", null, CancellationToken.None);
        Assert.Equal(("https://graph.microsoft.com/v1.0/delta3", true), (delta.DeltaLink, delta.FullResync));
        Assert.Equal(["a", "b"], delta.Items.Select(i => i.ItemId));
        Assert.True(delta.Items[1].Deleted);

        var lost = await Assert.ThrowsAsync<RemoteException>(() => service.GetDeltaAsync("d", delta.DeltaLink, CancellationToken.None));
        Assert.Equal((RemoteErrorKind.ResyncRequired, 410), (lost.Kind, lost.StatusCode));
    }

    private static HttpResponseMessage Partial(byte[] data, long from, long to)
    {
        var partial = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(data[(int)from..((int)to + 1)]) };
        partial.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, data.Length);
        partial.Headers.ETag = new EntityTagHeaderValue("\"{A},1\"");
        return partial;
    }

    [Fact]
    public async Task DownloadsFileAndRangesWithOneResolvedUrl()
    {
        var data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        var (service, graph) = Service((route, req, _) => route switch
        {
            "GET drives/d/items/i" => Json($$$"""{"id":"i","eTag":"\"{A},1\"","size":1000,"file":{"hashes":{"quickXorHash":"qx"}},"@microsoft.graph.downloadUrl":"{{{Sp}}}/download.aspx?t=1"}"""),
            _ when req.Headers.Range is { } range => Partial(data, range.Ranges.First().From!.Value, range.Ranges.First().To!.Value),
            _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(data) },
        });

        using var whole = new MemoryStream();
        Assert.Equal("\"{A},1\"", await service.DownloadAsync("d", "i", whole, null, CancellationToken.None));
        Assert.Equal(data, whole.ToArray());

        using var part = new MemoryStream();
        var first = await service.DownloadRangeAsync("d", "i", "\"{A},1\"", 100, 50, part, CancellationToken.None);
        var second = await service.DownloadRangeAsync("d", "i", "\"{A},1\"", 600, 400, part, CancellationToken.None);
        Assert.Equal(new RemoteRange("\"{A},1\"", 1000, "qx", 50), first);
        Assert.Equal(400, second.BytesWritten);
        Assert.Equal(data[100..150], part.ToArray()[100..150]);
        Assert.Equal(data[600..], part.ToArray()[600..]);
        Assert.Equal(2, graph.Requests.Count(r => r.Url.EndsWith("/items/i")));   // the range source is resolved once
        Assert.Equal(["bytes=100-149", "bytes=600-999"], graph.Requests.Where(r => r.Range is not null).Select(r => r.Range));

        // a caller holding another version gets no bytes of the current one
        var changed = await Assert.ThrowsAsync<RemoteException>(() =>
            service.DownloadRangeAsync("d", "i", "\"{B},2\"", 0, 10, part, CancellationToken.None));
        Assert.Equal(RemoteErrorKind.PreconditionFailed, changed.Kind);
    }

    private sealed class Session : IUploadSessionStore
    {
        public string? SessionUrl { get; private set; }
        public void Save(string sessionUrl) => SessionUrl = sessionUrl;
    }

    [Fact]
    public async Task UploadsSmallFileInOneRequestAndLargeFileInChunks()
    {
        var chunks = new List<string>();
        var (service, graph) = Service((route, req, _) => route switch
        {
            "PUT drives/d/items/p:/klein.txt:/content?@microsoft.graph.conflictBehavior=fail" => Json("""{"id":"k","name":"klein.txt","size":10}""", HttpStatusCode.Created),
            "POST drives/d/items/g/createUploadSession" => Json($$"""{"uploadUrl":"{{Sp}}/_api/v2.0/upload?s=1"}"""),
            var r when r.StartsWith("PUT " + Sp) => (req.Content!.Headers.ContentRange!.To == 399_999)
                ? Json("""{"id":"g","name":"gross.bin","size":400000,"eTag":"e2"}""")
                : Json("""{"nextExpectedRanges":["327680-"]}""", HttpStatusCode.Accepted),
            _ => null,
        }, new TransferOptions { SmallFileThreshold = 1024, ChunkSize = TransferOptions.ChunkUnit });

        var small = await service.UploadAsync(new UploadRequest("d", null, "p", "klein.txt", 10), new MemoryStream(new byte[10]),
            new Session(), null, CancellationToken.None);
        var session = new Session();
        var large = await service.UploadAsync(new UploadRequest("d", "g", "p", "gross.bin", 400_000, "e1"),
            new MemoryStream(new byte[400_000]), session, null, CancellationToken.None);

        Assert.Equal(("k", 10L), (small.ItemId, small.Size));
        Assert.Equal(("g", "e2"), (large.ItemId, large.ETag));
        Assert.Equal($"{Sp}/_api/v2.0/upload?s=1", session.SessionUrl);
        Assert.Equal(["bytes 0-327679/400000", "bytes 327680-399999/400000"],
            graph.Requests.Where(r => r.Url.StartsWith(Sp)).Select(r => r.Range));
    }

    [Fact]
    public async Task CreatesMovesAndDeletesItemsAndMapsErrors()
    {
        var (service, graph) = Service((route, req, body) => route switch
        {
            var r when r.StartsWith("POST drives/d/items/p/children?") => Json("""{"id":"n","name":"Neu","folder":{}}""", HttpStatusCode.Created),
            var r when r.StartsWith("PATCH drives/d/items/n?") => Json("""{"id":"n","name":"Umbenannt","folder":{},"parentReference":{"id":"q"}}"""),
            "DELETE drives/d/items/weg" => new HttpResponseMessage(HttpStatusCode.NoContent),
            "DELETE drives/d/items/gesperrt" => Json("""{"error":{"code":"resourceLocked","message":"in Bearbeitung"}}""", HttpStatusCode.Locked),
            "DELETE drives/d/items/alt" when req.Headers.IfMatch.ToString() == "\"e1\"" => Json("""{"error":{"code":"notAllowed"}}""", HttpStatusCode.PreconditionFailed),
            _ => null,
        });

        var folder = await service.CreateFolderAsync("d", "p", "Neu", CancellationToken.None);
        var moved = await service.MoveAsync("d", "n", "q", "Umbenannt", CancellationToken.None);
        await service.DeleteAsync("d", "weg", null, CancellationToken.None);
        await service.DeleteAsync("d", "schon-weg", null, CancellationToken.None);   // 404: already gone counts as done

        Assert.True(folder.IsFolder);
        Assert.Equal(("Umbenannt", "q"), (moved.Name, moved.ParentId));
        Assert.Contains("\"@microsoft.graph.conflictBehavior\":\"fail\"", Encoding.UTF8.GetString(graph.Requests[0].Body));
        Assert.Equal("""{"name":"Umbenannt","parentReference":{"id":"q"}}""", Encoding.UTF8.GetString(graph.Requests[1].Body));
        var locked = await Assert.ThrowsAsync<RemoteException>(() => service.DeleteAsync("d", "gesperrt", null, CancellationToken.None));
        var stale = await Assert.ThrowsAsync<RemoteException>(() => service.DeleteAsync("d", "alt", "\"e1\"", CancellationToken.None));
        Assert.Equal((RemoteErrorKind.Locked, "resourceLocked"), (locked.Kind, locked.ErrorCode));
        Assert.Equal(RemoteErrorKind.PreconditionFailed, stale.Kind);
    }

    /// <summary>Answers a $batch body request by request; a sub-response is (status, body json).</summary>
    private static HttpResponseMessage Batch(string body, Func<string, (int Status, string Body)> answer)
    {
        var responses = JsonDocument.Parse(body).RootElement.GetProperty("requests").EnumerateArray().Select(r =>
        {
            var (status, json) = answer(r.GetProperty("url").GetString()!);
            return $$"""{"id":"{{r.GetProperty("id").GetString()}}","status":{{status}},"headers":{"Retry-After":"0"},"body":{{json}}}""";
        });
        return Json("{\"responses\":[" + string.Join(",", responses) + "]}");
    }

    [Fact]
    public async Task ListsJoinedTeamsAndResolvesChannelFoldersThroughBatch()
    {
        var throttled = true;
        var (service, graph) = Service((route, _, body) => route switch
        {
            "GET me/joinedTeams?$select=id,displayName,isArchived" => Json("""{"value":[{"id":"g1","displayName":"Vertrieb"}],"@odata.nextLink":"https://graph.microsoft.com/v1.0/teams2"}"""),
            "GET teams2" => Json("""{"value":[{"id":"g2","isArchived":true}]}"""),
            "POST $batch" => Batch(body, url => url switch
            {
                "/teams/g1/channels/c1/filesFolder" => (200, $$$"""{"id":"fo1","webUrl":"{{{Sp}}}/sites/V/Dokumente/Allgemein","parentReference":{"driveId":"d1"}}"""),
                "/teams/g2/channels/c2/filesFolder" when throttled && !(throttled = false) => (429, """{"error":{"code":"TooManyRequests"}}"""),
                "/teams/g2/channels/c2/filesFolder" => (200, $$$"""{"id":"fo2","webUrl":"{{{Sp}}}/sites/E/Dokumente","parentReference":{"driveId":"d2"}}"""),
                var u when u.StartsWith("/drives/d1?") => (200, $$$"""{"id":"d1","name":"Dokumente","webUrl":"{{{Sp}}}/sites/V/Dokumente","sharePointIds":{"siteUrl":"{{{Sp}}}/sites/V","listId":"l1"},"root":{"id":"r1","webUrl":"{{{Sp}}}/sites/V/Dokumente"}}"""),
                var u when u.StartsWith("/drives/d2?") => (200, $$$"""{"id":"d2","name":"Dokumente","webUrl":"{{{Sp}}}/sites/E/Dokumente","root":{"id":"r2"}}"""),
                _ => (404, """{"error":{"code":"itemNotFound"}}"""),
            }),
            _ => null,
        });

        var teams = await service.GetJoinedTeamsAsync(CancellationToken.None);
        Assert.Equal([new RemoteTeam("g1", "Vertrieb", false), new RemoteTeam("g2", "g2", true)], teams);

        var folders = await service.ResolveChannelFoldersAsync([("g1", "c1"), ("g2", "c2"), ("g3", "c3")], CancellationToken.None);
        Assert.Equal(["g1/c1", "g2/c2", "g3/c3"], folders.Select(f => f.Key));
        Assert.Equal(("d1", "fo1", $"{Sp}/sites/V", "l1"), (folders[0].Value!.DriveId, folders[0].Value!.RootItemId, folders[0].Value!.SiteUrl, folders[0].Value!.ListId));
        Assert.Equal(("r2", $"{Sp}/sites/E"), (folders[1].Value!.RootItemId, folders[1].Value!.SiteUrl));   // the library root stays the target
        Assert.Equal(RemoteErrorKind.NotFound, folders[2].Error!.Kind);
        Assert.Equal(3, graph.Requests.Count(r => r.Url.EndsWith("$batch")));   // channels, the throttled one again, drives
    }

    [Fact]
    public async Task SearchesSitesThroughSharePointSearch()
    {
        static string Row(string title, string path, string template, string site) =>
            $$"""{"Cells":[{"Key":"Title","Value":"{{title}}"},{"Key":"Path","Value":"{{Sp}}{{path}}"},{"Key":"WebTemplate","Value":"{{template}}"},"""
            + $$"""{"Key":"SiteId","Value":"{{site}}"},{"Key":"WebId","Value":"{{site}}"},{"Key":"GroupId","Value":"{{site}}"}]}""";
        var (service, _) = Service((route, req, _) => route switch
        {
            "GET sites/root?$select=webUrl" => Json($$"""{"webUrl":"{{Sp}}/"}"""),
            var r when r.StartsWith($"GET {Sp}/_api/search/query?querytext='contentclass:STS_Site WebTemplate:GROUP -") && req.Headers.Accept.ToString().Contains("nometadata") => Json(
                """{"PrimaryQueryResult":{"RelevantResults":{"Table":{"Rows":["""
                + Row("Vertrieb", "/sites/Vertrieb", "GROUP#0", "11111111-1111-1111-1111-111111111111") + ","
                + Row("Kanal", "/sites/Vertrieb-Kanal", "TEAMCHANNEL#0", "22222222-2222-2222-2222-222222222222") + ","
                + Row("Ohne Id", "/sites/X", "STS#3", "") + "]}}}}"),
            _ => null,
        });

        var result = await service.SearchSitesAsync(SiteTypes.Team, CancellationToken.None);

        Assert.StartsWith("contentclass:STS_Site WebTemplate:GROUP -WebTemplate:SPSPERS", result.Query);
        var team = Assert.Single(result.Sites, s => s.Type == SiteTypes.Team);
        Assert.Equal(("contoso.sharepoint.com,11111111-1111-1111-1111-111111111111,11111111-1111-1111-1111-111111111111", "Vertrieb"), (team.Id, team.Title));
        var channel = Assert.Single(result.Sites, s => s.Type is null);
        Assert.Contains("Kanal", channel.ExcludedReason);
        Assert.False(result.Truncated);
    }

    [Fact]
    public async Task QueriesListItemsThroughGetItemsWithCamlView()
    {
        const string ListId = "0b6c7a52-3c52-4c49-9e7e-8a6f3c0f1a11";
        string? viewXml = null;
        var (service, _) = Service((route, _, body) => route switch
        {
            $"GET {Sp}/sites/V/_api/web/lists/GetByTitle('Aufgaben')?$select=Id,Title,BaseTemplate,ItemCount"
                => Json($$"""{"Id":"{{ListId}}","Title":"Aufgaben","BaseTemplate":100,"ItemCount":2}"""),
            var r when r.StartsWith($"GET {Sp}/sites/V/_api/web/lists(guid'{ListId}')/fields?") => Json(
                """{"value":[{"InternalName":"Title","Title":"Titel","TypeAsString":"Text"},{"InternalName":"Zust","Title":"Zuständig","TypeAsString":"UserMulti"},{"InternalName":"Link","Title":"Link","TypeAsString":"URL"}]}"""),
            $"POST {Sp}/sites/V/_api/web/lists(guid'{ListId}')/GetItems?$select=Id,Title,Link" when (viewXml = body) is not null => Json(
                """{"value":[{"Id":1,"Title":"Angebot","Link":{"Url":"https://contoso.sharepoint.com/a"}},{"Id":2,"Title":"Notiz","Link":"siehe https://contoso.sharepoint.com/b, danke"}]}"""),
            _ => null,
        });

        var result = await service.QueryListItemsAsync(new ListQuery($"{Sp}/sites/V", "Aufgaben", "Zuständig", "Link", "Title"), CancellationToken.None);

        Assert.Equal([new RemoteListItem(1, "Angebot", $"{Sp}/a"), new RemoteListItem(2, "Notiz", $"{Sp}/b")], result.Items);
        Assert.Equal((ListId, true), (result.ListId, result.MultiPerson));
        var posted = JsonDocument.Parse(viewXml!).RootElement.GetProperty("query").GetProperty("ViewXml").GetString();
        Assert.Equal(result.ViewXml, posted);
        Assert.Contains("<Includes><FieldRef Name='Zust' LookupId='TRUE'/>", posted);
    }

    private sealed class Tokens : ITokenProvider
    {
        public string TenantKey => "t";
        public string Upn => "u@contoso.com";
        public Task<string> GetAccessTokenAsync(string resource, CancellationToken ct) => Task.FromResult("tok:" + resource);
    }

    [Fact]
    public async Task HandlerChainAddsTokenPerHostLimitsSlotsAndRetriesThrottledAnswers()
    {
        var (auth, inFlight, maxInFlight) = (new List<string>(), 0, 0);
        var answers = new Queue<int>([429, 200, 200, 200, 200, 200, 429, 429, 429, 429, 429]);
        var fake = new FakeGraph((req, _) =>
        {
            lock (auth) { auth.Add(req.Headers.Authorization!.ToString()); maxInFlight = Math.Max(maxInFlight, ++inFlight); }
            Thread.Sleep(20);
            lock (auth) { inFlight--; }
            var response = new HttpResponseMessage((HttpStatusCode)answers.Dequeue());
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(auth.Count == 1 ? 1 : 0));
            return response;
        });
        var reported = new List<TimeSpan?>();
        using var client = new HttpClient(new AuthenticationHandler(new Tokens())
        {
            InnerHandler = new ThrottlingHandler(1, reported.Add) { InnerHandler = new MetricsHandler { InnerHandler = fake } },
        });

        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("https://graph.microsoft.com/v1.0/me")).StatusCode);
        Assert.True(watch.ElapsedMilliseconds >= 900, $"{watch.ElapsedMilliseconds} ms");
        Assert.Equal([TimeSpan.FromSeconds(1)], reported);
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(() => client.GetAsync($"{Sp}/sites/V/_api/web"))));
        Assert.Equal(1, maxInFlight);
        Assert.Equal(["Bearer tok:https://graph.microsoft.com", "Bearer tok:https://graph.microsoft.com", "Bearer tok:https://contoso.sharepoint.com"],
            auth.Take(3));

        // still throttled after the last retry: the answer goes to the caller
        Assert.Equal(HttpStatusCode.TooManyRequests, (await client.GetAsync("https://graph.microsoft.com/v1.0/me")).StatusCode);
        Assert.Equal(1 + ThrottlingHandler.MaxRetries, reported.Count);
    }
}
